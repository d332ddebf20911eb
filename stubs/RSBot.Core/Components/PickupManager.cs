// Stands in for the host bot.
using RSBot.Core.Objects;

namespace RSBot.Core.Components;

/// <summary>Picks up the items on the ground.</summary>
public static class PickupManager
{
    /// <summary>
    /// Picks the items lying within the radius of the center. Nothing lies on the ground in the
    /// stand-in, so there is nothing to pick.
    /// </summary>
    public static void RunPlayer(Position playerPosition, Position center, int radius)
    {
    }
}
