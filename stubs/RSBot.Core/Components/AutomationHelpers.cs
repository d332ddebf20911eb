// Stands in for the host bot. There is no game server here: what the game would do on a request
// of the character happens at once.
namespace RSBot.Core.Components;

/// <summary>Steps the automations share.</summary>
public static class AutomationHelpers
{
    /// <summary>
    /// Reads the "key=value" lines of a manager command's argument. A line without '=' is
    /// skipped; a key given twice keeps its last value.
    /// </summary>
    public static Dictionary<string, string> ParseArguments(string? argument)
    {
        var values = new Dictionary<string, string>();
        foreach (var line in (argument ?? string.Empty).Split('\n'))
        {
            var separator = line.IndexOf('=');
            if (separator > 0)
                values[line[..separator].Trim()] = line[(separator + 1)..];
        }

        return values;
    }

    /// <summary>
    /// Resurrects the dead character in town, asking up to <c>attempts</c> times; true once it is
    /// alive.
    /// </summary>
    public static Task<bool> ResurrectInTownAsync(CancellationToken token, int attempts = 3, Action<int>? onAttempt = null)
    {
        for (var attempt = 1; attempt <= attempts && IsDead(); attempt++)
        {
            token.ThrowIfCancellationRequested();
            onAttempt?.Invoke(attempt);
            Game.Player!.State.LifeState = Objects.LifeState.Alive;
        }

        return Task.FromResult(!IsDead());
    }

    /// <summary>Gets the character off its ride; true when it is on foot.</summary>
    public static Task<bool> DismountAsync(CancellationToken token, Action? onStart)
    {
        var player = Game.Player;
        if (player?.Vehicle is { } vehicle)
        {
            onStart?.Invoke();
            vehicle.Dismount();
        }

        return Task.FromResult(player?.HasActiveVehicle == false);
    }

    /// <summary>Moves the item in one inventory slot to another; an item already there takes its place.</summary>
    public static void MoveEquipment(byte from, byte to)
    {
        var items = Game.Player?.Inventory.Items;
        if (items?.FirstOrDefault(item => item.Slot == from) is not { } moved)
            return;

        if (items.FirstOrDefault(item => item.Slot == to) is { } swapped)
            swapped.Slot = from;
        moved.Slot = to;
    }

    private static bool IsDead() => Game.Player?.State.LifeState == Objects.LifeState.Dead;
}
