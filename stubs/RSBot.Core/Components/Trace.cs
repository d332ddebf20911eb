// Stands in for the host bot.
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Components;

/// <summary>Traces another player on the manager's command.</summary>
public static class TraceControl
{
    /// <summary>The player this character traces, or null.</summary>
    public static string? Active { get; private set; }

    /// <summary>
    /// Starts tracing the player; null on success, otherwise not_in_game, bot_running (the trace
    /// without the bot needs the bot stopped) or not_found (the player is not in sight).
    /// </summary>
    public static string? Start(string player)
    {
        if (!Game.Ready || Game.Player == null)
            return "not_in_game";
        if (!PlayerConfig.Get("RSBot.Trace.WithBot", false) && Kernel.Bot.Running)
            return "bot_running";
        if (!SpawnManager.TryGetEntity<SpawnedPlayer>(
                p => string.Equals(p.Name, player, StringComparison.OrdinalIgnoreCase), out _))
            return "not_found";

        Active = player;
        GameTrace.Target = player;
        return null;
    }

    public static void Stop()
    {
        Active = null;
        GameTrace.Stop(true);
    }
}

/// <summary>The trace settings, as the trace settings store them.</summary>
public static class TraceOptions
{
    /// <summary>What a follower attacks: 0..2.</summary>
    public static int AttackMode => PlayerConfig.Get("RSBot.Training.Follow.AttackMode", 0);

    /// <summary>The players whose party commands are followed.</summary>
    public static string[] Leaders => PlayerConfig.GetArray("RSBot.Party.Commands.PlayersList");
}
