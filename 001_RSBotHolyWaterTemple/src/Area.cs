using RSBot.Core.Objects;

namespace RSBot.HolyWaterTemple;

/// <summary>
/// Where a position lies in the plane HwtData's floor and room bounds are given in.
/// </summary>
internal static class Area
{
    /// <summary>
    /// World X and Y of the position. The temple's floors are dungeon regions (region id with
    /// 0x8000 set): a dungeon has no place on the field's sector grid, so its offsets (tenths of
    /// a game unit) are its own plane. Any other region is on the field, where the host's X and Y
    /// already are world coordinates.
    /// </summary>
    public static (double X, double Y) WorldOf(Position position) =>
        (position.Region.Id & 0x8000) != 0
            ? (position.XOffset / 10d, position.YOffset / 10d)
            : (position.X, position.Y);
}
