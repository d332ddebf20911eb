namespace CalviVik.Manager.Protocol;

/// <summary>
/// What a bot reports about itself every second.
/// </summary>
public sealed class BotStatus
{
    public bool Loading { get; set; }
    public bool Connecting { get; set; }
    public string? Queue { get; set; }
    public string? Version { get; set; }
    public string? Profile { get; set; }
    public string[]? Profiles { get; set; }
    public CharacterStats? Stats { get; set; }
    public string? Character { get; set; }
    public bool InGame { get; set; }
    public bool Alive { get; set; }
    public string? Location { get; set; }
    public bool BotRunning { get; set; }
    public bool BotStoppedByUser { get; set; }
    public bool Clientless { get; set; }
    public bool Connected { get; set; }

    /// <summary>-1 when unknown.</summary>
    public int ArenaCoins { get; set; }

    public bool ClientRunning { get; set; }
    public bool GoClientRunning { get; set; }
    public bool ClientVisible { get; set; }
    public bool HasWindow { get; set; }
    public bool WindowVisible { get; set; }
    public string? TraceTarget { get; set; }
    public BoiStatus? Boi { get; set; }
    public HwtStatus? Hwt { get; set; }
    public StyriaStatus? Styria { get; set; }

    /// <summary>Leader first; null without a party.</summary>
    public string[]? PartyMembers { get; set; }

    public string[]? Builds { get; set; }
    public ChatLine[]? Chats { get; set; }

    /// <summary>Set only in the goodbye a closing bot sends.</summary>
    public bool Closing { get; set; }

    public bool StayClosed { get; set; }
}

/// <summary>
/// The character's figures and the host's statistics; the nullable ones are unknown when null.
/// </summary>
public sealed class CharacterStats
{
    public string? Server { get; set; }
    public string? Guild { get; set; }
    public string? JobName { get; set; }
    public int Level { get; set; }
    public int JobLevel { get; set; }
    public string? Position { get; set; }
    public long SkillPoints { get; set; }
    public long Gold { get; set; }
    public int Health { get; set; }
    public int MaxHealth { get; set; }
    public int Mana { get; set; }
    public int MaxMana { get; set; }

    /// <summary>UTC.</summary>
    public DateTime? PremiumUntil { get; set; }

    public double ExperiencePercent { get; set; }
    public double? ExperienceGained { get; set; }
    public long? SkillPointsGained { get; set; }
    public long? GoldGained { get; set; }
    public long? Drops { get; set; }
    public long? Kills { get; set; }
    public long? Deaths { get; set; }
    public string? BottingTime { get; set; }
    public double? ExperiencePerHour { get; set; }
    public double? SkillPointsPerHour { get; set; }
}

/// <summary>
/// A chat line the bot forwards: private, party, guild, union, global, stall or a unique notice.
/// </summary>
public sealed class ChatLine
{
    public string? Kind { get; set; }
    public string Sender { get; set; } = "";
    public string Text { get; set; } = "";
}
