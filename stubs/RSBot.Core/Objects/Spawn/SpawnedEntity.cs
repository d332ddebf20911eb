// Stands in for the host bot.
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Objects.Spawn;

/// <summary>Anything spawned in the character's sight.</summary>
public class SpawnedEntity
{
    public uint UniqueId { get; set; }

    public Movement Movement { get; } = new();

    public Position Position => Movement.Source;

    public double DistanceToPlayer => Position.DistanceToPlayer();
}

/// <summary>A spawned character: a monster, an NPC, a player or a structure.</summary>
public class SpawnedBionic : SpawnedEntity
{
    public RefObjChar? Record { get; set; }

    public State State { get; } = new();

    public int Health { get; set; }

    public int MaxHealth { get; set; }

    /// <summary>The monster attacks this character.</summary>
    public bool AttackingPlayer { get; set; }
}

public class SpawnedMonster : SpawnedBionic
{
    public MonsterRarity Rarity { get; set; }
}

public class SpawnedNpc : SpawnedBionic
{
}

public class SpawnedPlayer : SpawnedBionic
{
    public string Name { get; set; } = string.Empty;
}
