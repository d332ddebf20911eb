// Stands in for the host bot. There is no game server here: what the game would do on a request
// of the character happens at once.
namespace RSBot.Core.Objects;

/// <summary>The character in game.</summary>
public class Player
{
    /// <summary>Return scrolls, the kind before the reverse return scroll (3/3/3/3).</summary>
    private static readonly TypeIdFilter ReturnScroll = new(3, 3, 3, 1);

    public string Name { get; set; } = string.Empty;

    /// <summary>The character's id in the game world, as other entities are known by theirs.</summary>
    public uint UniqueId { get; set; }

    public byte Level { get; set; }

    public long Experience { get; set; }

    public uint SkillPoints { get; set; }

    public ulong Gold { get; set; }

    public string GuildName { get; set; } = string.Empty;

    public int Health { get; set; }

    public int MaximumHealth { get; set; }

    public int Mana { get; set; }

    public int MaximumMana { get; set; }

    public DateTime? PremiumUntil { get; set; }

    public ObjectGender Gender { get; set; }

    /// <summary>The job (trader, thief, hunter), or null before it is known.</summary>
    public JobInformation? JobInformation { get; set; }

    public Movement Movement { get; } = new();

    public Position Position => Movement.Source;

    public State State { get; } = new();

    public Inventory Inventory { get; } = new();

    public Skills Skills { get; } = new();

    /// <summary>The ride, or null when on foot.</summary>
    public Vehicle? Vehicle { get; set; }

    public bool HasActiveVehicle => Vehicle != null;

    /// <summary>Keeps the bot from using potions and pills.</summary>
    public bool RecoveryItemsBlocked { get; set; }

    /// <summary>Keeps the bot from going berserk.</summary>
    public bool BerzerkBlocked { get; set; }

    /// <summary>
    /// Walks to the destination. The character arrives at once here, so the walk's settings
    /// change nothing.
    /// </summary>
    public void MoveTo(Position destination, bool sleep = true, int minimumDelay = 0, int timeout = 0) =>
        Movement.Source = destination;

    public bool HasReturnScroll() => Inventory.GetItem(ReturnScroll) != null;

    public bool UseReturnScroll() => Inventory.GetItem(ReturnScroll)?.Use() == true;
}

/// <summary>The character's job.</summary>
public class JobInformation
{
    public JobType Type { get; set; }

    public string Name { get; set; } = string.Empty;

    public byte Level { get; set; }
}

/// <summary>The character's skills.</summary>
public class Skills
{
    public List<Mastery> Masteries { get; } = new();
}

/// <summary>A weapon mastery and its level.</summary>
public class Mastery
{
    public uint Id { get; set; }

    public byte Level { get; set; }
}

/// <summary>A ride: a horse or another vehicle.</summary>
public class Vehicle
{
    public void Dismount()
    {
        if (Game.Player?.Vehicle == this)
            Game.Player.Vehicle = null;
    }
}
