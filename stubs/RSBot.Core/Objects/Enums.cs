// Stands in for the host bot.
namespace RSBot.Core.Objects;

public enum MonsterRarity
{
    General,
    Unique,
    UniqueParty,
    Unique2,
    Unique2Party
}

public enum JobType
{
    None,
    Trader,
    Thief,
    Hunter
}

/// <summary>The numbers match the items' ReqGender (2 is both).</summary>
public enum ObjectGender
{
    Male,
    Female
}
