using System.Globalization;
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;

namespace RSBot.BattleOfInfinity;

/// <summary>The way to the Arena Manager of the town chosen in the manager.</summary>
internal static class BoiTravel
{
    /// <summary>Range of the arrival; the engines check it again after travel.</summary>
    internal const double ArriveRange = 15;

    /// <summary>A walk that comes no closer for this long has stopped.</summary>
    private static readonly TimeSpan StuckAfter = TimeSpan.FromSeconds(30);

    /// <summary>The return scroll's cast and the loading of the town take up to this long.</summary>
    private static readonly TimeSpan ScrollTime = TimeSpan.FromSeconds(60);

    /// <summary>Reads the town point the manager sends: world X and Y, "x,y" in the invariant
    /// culture.</summary>
    public static bool TryParse(string? meet, out Position town)
    {
        town = default;
        var parts = (meet ?? string.Empty).Split(',');
        if (parts.Length != 2
            || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            return false;
        town = new Position(x, y, default);
        return true;
    }

    /// <summary>The Arena Manager in sight within the range of the town point and of the
    /// character; null otherwise. The engines take the range as the character's reach: at 15
    /// "already at the Arena Manager", at 30 "small drifts after arriving do not block
    /// registration".</summary>
    public static SpawnedNpc? ChosenManager(Position town, double range) =>
        SpawnManager.TryGetEntity<SpawnedNpc>(n => IsArenaManager(n)
            && n.Position.DistanceTo(town) <= range && n.DistanceToPlayer <= range, out var manager)
            ? manager
            : null;

    /// <summary>World X and Y as the manager writes a town point.</summary>
    public static string Format(Position position) =>
        string.Create(CultureInfo.InvariantCulture, $"{position.X:0.#},{position.Y:0.#}");

    /// <summary>Every town has an Arena Manager (the manager lists the towns by his spawn
    /// points), so the character is in a town while one is in sight.</summary>
    public static bool IsInTown() =>
        Game.Player != null && SpawnManager.TryGetEntity<SpawnedNpc>(IsArenaManager, out _);

    /// <summary>
    /// Goes to the Arena Manager of the town point: outside a town by return scroll first, then
    /// on foot to him. Null once he is within reach, otherwise the reason. The messages and
    /// reasons are the wordings the manager translates (BoiText).
    /// </summary>
    public static async Task<string?> GoToArenaManagerAsync(Position town, Action<string> setMessage, CancellationToken token)
    {
        if (!IsInTown())
        {
            setMessage("outside a town: using a return scroll");
            if (Game.Player?.HasReturnScroll() != true || !Game.Player.UseReturnScroll())
                return "outside a town and no return scroll could be used";
            var until = DateTime.UtcNow + ScrollTime;
            while (!IsInTown() && DateTime.UtcNow < until)
                await Task.Delay(1000, token);
            if (!IsInTown())
                return "the return scroll did not take the character to a town";
        }

        // The Arena Manager in sight is this town's: far from the town point, the chosen town is
        // another one, and the teleports between towns are not known here.
        if (!SpawnManager.TryGetEntity<SpawnedNpc>(n => IsArenaManager(n) && n.Position.DistanceTo(town) <= ArriveRange, out _))
            return "the chosen town is another one and the navigation data for the teleports is missing";

        if (PointWalk.Start(town.X, town.Y) is { } error)
            return $"no way to the Arena Manager at {Format(town)} ({error})";
        setMessage($"walking to the Arena Manager at {Format(town)}");
        try
        {
            var closest = double.MaxValue;
            var closer = DateTime.UtcNow;
            while (true)
            {
                await Task.Delay(1000, token);
                // Out of the game, dead, or a walk that comes no closer: he was not reached.
                var player = Game.Player;
                if (player == null || player.State.LifeState == LifeState.Dead)
                    break;
                if (ChosenManager(town, ArriveRange) != null)
                    return null;
                var distance = player.Position.DistanceTo(town);
                if (distance < closest - 1)
                {
                    closest = distance;
                    closer = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - closer > StuckAfter)
                    break;
            }

            return $"the Arena Manager at {Format(town)} was not reached";
        }
        finally
        {
            // Also on cancel, so a stopped run leaves the character standing.
            PointWalk.Stop();
        }
    }

    /// <summary>The point at the given distance from the target, on the character's side.</summary>
    public static Position Near(Position target, double distance)
    {
        var from = Game.Player.Position;
        var part = (float)(distance / from.DistanceTo(target));
        return new Position(target.X + (from.X - target.X) * part, target.Y + (from.Y - target.Y) * part, default);
    }

    private static bool IsArenaManager(SpawnedNpc npc) =>
        npc.Record?.CodeName == BoiData.ArenaManager;
}
