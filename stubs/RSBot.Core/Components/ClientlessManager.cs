// Stands in for the host bot.
namespace RSBot.Core.Components;

/// <summary>Playing without the game client.</summary>
public static class ClientlessManager
{
    /// <summary>After a disconnect, logs in again without the usual wait.</summary>
    public static bool FastReconnect { get; set; }
}
