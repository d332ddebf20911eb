// Stands in for the host bot.
namespace RSBot.Core.Objects;

/// <summary>
/// A region of the game world: a square of 192 m whose id holds its column in the low byte and
/// its row in the high byte.
/// </summary>
public readonly struct Region
{
    public Region(ushort id) => Id = id;

    public ushort Id { get; }

    public static explicit operator ushort(Region region) => region.Id;

    /// <summary>The region number, which is also the code of its name.</summary>
    public override string ToString() => Id.ToString();
}
