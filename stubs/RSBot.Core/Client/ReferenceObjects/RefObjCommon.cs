// Stands in for the host bot.
namespace RSBot.Core.Client.ReferenceObjects;

/// <summary>What items and characters have in common in the reference data.</summary>
public class RefObjCommon
{
    public string CodeName { get; set; } = string.Empty;

    /// <summary>The name shown to the player.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The item type id a request names the item by.</summary>
    public ushort Tid { get; set; }

    public byte TypeID1 { get; set; }

    public byte TypeID2 { get; set; }

    public byte TypeID3 { get; set; }

    public byte TypeID4 { get; set; }

    /// <summary>The gender that may use the item: 0 male, 1 female, 2 both.</summary>
    public byte ReqGender { get; set; }

    /// <summary>The stand-in knows one name in one language, so both forms give it.</summary>
    public string GetRealName(bool translated = true) => Name;
}

/// <summary>An item in the reference data.</summary>
public class RefObjItem : RefObjCommon
{
    /// <summary>True for the job suits (thief, hunter, trader).</summary>
    public bool IsJobOutfit { get; set; }
}

/// <summary>A monster, NPC, player or structure in the reference data.</summary>
public class RefObjChar : RefObjCommon
{
}
