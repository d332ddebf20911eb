// Stands in for the host bot.
namespace RSBot.Core.Objects;

/// <summary>
/// A point in the game world. X and Y are world metres; the offsets are the same point inside its
/// region, in tenths of a metre from the region's corner, as the game sends them.
/// </summary>
public readonly struct Position
{
    public Position(float x, float y, Region region)
    {
        X = x;
        Y = y;
        Region = region;
    }

    public float X { get; }

    public float Y { get; }

    public Region Region { get; }

    // The region in column 135, row 92 starts at the world's origin.
    public float XOffset => (X - ((Region.Id & 0xFF) - 135) * 192f) * 10;

    public float YOffset => (Y - ((Region.Id >> 8) - 92) * 192f) * 10;

    /// <summary>The height, which the world X and Y leave out.</summary>
    public float ZOffset { get; init; }

    /// <summary>The distance on the ground, in metres.</summary>
    public double DistanceTo(Position other) => Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2));

    /// <summary>The distance to the character; endless when no character is in game.</summary>
    public double DistanceToPlayer() => Game.Player is { } player ? DistanceTo(player.Position) : double.MaxValue;
}
