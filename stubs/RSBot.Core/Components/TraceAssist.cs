// Stands in for the host bot. The argument is the leader's event as the manager passes it on:
// the leader's name, then the event's own values, separated by tabs.
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Components;

/// <summary>Does what the traced leader did: a teleport, a return or reverse return scroll.</summary>
public static class TraceAssist
{
    /// <summary>"leader, gate, destination": teleports through the same gate when it is in sight.</summary>
    public static bool FollowLeaderTeleport(string argument)
    {
        var parts = Parts(argument);
        if (parts.Length < 3 || !SpawnManager.TryGetEntity<SpawnedBionic>(e => e.Record?.CodeName == parts[1], out _))
            return false;

        var teleport = ScriptManager.CommandHandlers.FirstOrDefault(c => c.Name == "teleport");
        return teleport?.Execute([parts[1], parts[2]]) == true;
    }

    public static bool FollowLeaderReturnScroll(string argument) => Game.Player?.UseReturnScroll() == true;

    /// <summary>Cancels this character's return; false when no scroll is being used.</summary>
    public static bool FollowLeaderReturnScrollCancel(string argument)
    {
        var state = Game.Player?.State;
        if (state == null || state.ScrollState == ScrollState.Unscrolling)
            return false;

        state.ScrollState = ScrollState.Unscrolling;
        return true;
    }

    /// <summary>"leader, way, place": uses the reverse return scroll the same way.</summary>
    public static bool FollowLeaderReverseScroll(string argument)
    {
        var parts = Parts(argument);
        if (parts.Length < 3 || !byte.TryParse(parts[1], out var way) || !int.TryParse(parts[2], out var place))
            return false;

        return Game.Player?.Inventory.GetItem(new TypeIdFilter(3, 3, 3, 3))?.UseTo(way, place) == true;
    }

    private static string[] Parts(string argument) => (argument ?? string.Empty).Split('\t');
}
