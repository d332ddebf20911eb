// Stands in for the host bot.
namespace RSBot.Core.Components;

/// <summary>
/// The hooks of whatever follows a party member for the Training botbase; null while nothing
/// provides them.
/// </summary>
public static class FollowLink
{
    /// <summary>Starts following a player; null on success, otherwise the reason it failed.</summary>
    public static Func<string, bool, string?>? Start { get; set; }

    public static Action<bool>? Stop { get; set; }

    /// <summary>The player being followed, or null.</summary>
    public static Func<string?>? Target { get; set; }
}
