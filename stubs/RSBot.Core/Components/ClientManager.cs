// Stands in for the host bot. No game client runs here: whether one runs is plain state.
namespace RSBot.Core.Components;

/// <summary>The game client the bot started.</summary>
public static class ClientManager
{
    public static bool IsRunning { get; set; }

    public static void Kill() => IsRunning = false;

    /// <summary>Shows or hides the client's window; there is no window here to show.</summary>
    public static void SetVisible(bool visible)
    {
    }
}
