using RSBot.Core.Objects;

namespace RSBot.HolyWaterTemple;

/// <summary>
/// Where a position lies in the plane HwtData's floor and room bounds are given in.
/// </summary>
internal static class Area
{
    /// <summary>
    /// World X and Y of the position, in metres: the host's X and Y, not the region offsets the
    /// Training area and the packets take.
    /// </summary>
    public static (double X, double Y) WorldOf(Position position) => (position.X, position.Y);
}
