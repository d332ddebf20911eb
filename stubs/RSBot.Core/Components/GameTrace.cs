// Stands in for the host bot.
namespace RSBot.Core.Components;

/// <summary>The game's own trace, which walks after another player.</summary>
public static class GameTrace
{
    /// <summary>The player being traced, or null.</summary>
    public static string? Target { get; set; }

    public static void Stop(bool quiet) => Target = null;
}
