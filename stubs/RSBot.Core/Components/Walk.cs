// Stands in for the host bot. There is no game server here: the character arrives at once, so a
// walk is never under way to be stopped.
using RSBot.Core.Objects;

namespace RSBot.Core.Components;

/// <summary>Walks the character to a point the user chose on the map.</summary>
public static class PointWalk
{
    /// <summary>Walks to the world point; null when the walk started, otherwise the reason.</summary>
    public static string? Start(double x, double y)
    {
        if (!Game.Ready || Game.Player == null)
            return "not_in_game";

        Game.Player.MoveTo(new Position((float)x, (float)y, default));
        return null;
    }

    public static void Stop()
    {
    }
}

/// <summary>The walk the user steers by hand.</summary>
public static class ManualWalk
{
    public static void Stop()
    {
    }
}
