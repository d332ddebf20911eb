using System.Collections.Generic;

namespace RSBot.HolyWaterTemple;

/// <summary>
/// Static facts about the Holy Water Temple.
/// </summary>
internal static class HwtData
{
    /// <summary>Gate the town portal uses to enter the temple.</summary>
    public const string EntranceGate = "STORE_TOMB_GATE_IN";
    public const uint EntranceTeleport = 164;
    public const ushort GateRegion = 19019;
    public static readonly Dictionary<ushort, int> SphinxReflect = new()
    {
        [31385] = 16, [31391] = 21, [31397] = 26,
    };
    /// <summary>Item codes of the resurrection scrolls.</summary>
    public static readonly HashSet<string> ResurrectionScrolls = new()
    {
        "ITEM_MALL_RESURRECTION_SCROLL", "ITEM_EVENT_RESURRECTION_SCROLL",
        "ITEM_EVENT_RESURRECTION_SCROLL_BASIC", "ITEM_ETC_RESURRECTION_SCROLL_SUPPORT",
    };

    /// <summary>Per-floor arrival teleport.</summary>
    public static uint FloorTeleport(int floor) => floor switch { 1 => 165, 2 => 166, _ => 167 };

    /// <summary>Exit gate of each floor.</summary>
    public static string ExitGate(int floor) => $"STORE_TOMB_GATE_OUT_{floor}";

    /// <summary>
    /// Any floor other than 1 or 2 becomes "advanced". That includes the 0 FloorAt returns outside
    /// the temple, just as FloorTeleport falls through to 167.
    /// </summary>
    public static string FloorName(int floor) => floor switch
    {
        1 => "beginner", 2 => "intermediate", _ => "advanced",
    };

    /// <summary>
    /// Floor a position belongs to (1..3), or 0 when outside the temple.
    /// </summary>
    public static int FloorAt(double x, double y) =>
        x >= 7301 && x <= 9603 && y >= 5385 && y <= 6540 ? 3 :
        x >= 9790 && x <= 12095 && y >= 5375 && y <= 6530 ? 2 :
        x >= 10560 && x <= 12100 && y >= 4030 && y <= 5180 ? 1 : 0;

    /// <summary>
    /// Room bounds (x0,x1,y0,y1) in which monsters are not fought.
    /// </summary>
    private static readonly (double X0, double X1, double Y0, double Y1)[] NoFightRooms =
    {
        (8547, 8712, 5656, 5801), (8547, 8712, 6070, 6219), (8998, 9118, 5896, 6063),
        (11043, 11208, 5658, 5804), (11043, 11208, 6072, 6219), (11494, 11618, 5897, 6065),
        (11042, 11213, 4313, 4460), (11042, 11213, 4728, 4876), (11496, 11624, 4553, 4719),
        (10875, 11113, 4566, 4620),
    };

    /// <summary>
    /// True only when the point lies strictly inside a room, so a point exactly on a room's edge
    /// counts as outside. FloorAt, by contrast, includes its bounds.
    /// </summary>
    public static bool IsNoFightRoom(double x, double y)
    {
        // The first room that contains the point returns, so overlapping entries do no harm.
        foreach (var (x0, x1, y0, y1) in NoFightRooms)
            if (x > x0 && x < x1 && y > y0 && y < y1) return true;
        return false;
    }

    /// <summary>Bosses are the unique-rarity monsters, solo or party.</summary>
    public static bool IsBoss(RSBot.Core.Objects.MonsterRarity rarity) =>
        rarity is RSBot.Core.Objects.MonsterRarity.Unique or RSBot.Core.Objects.MonsterRarity.Unique2
            or RSBot.Core.Objects.MonsterRarity.UniqueParty or RSBot.Core.Objects.MonsterRarity.Unique2Party;
}
