// Stands in for the host bot.
using RSBot.Core.Objects.Skill;

namespace RSBot.Core.Objects;

/// <summary>The state of a character or monster: alive or dead, scrolling, its buffs.</summary>
public class State
{
    public LifeState LifeState { get; set; }

    public ScrollState ScrollState { get; set; }

    public List<SkillInfo> ActiveBuffs { get; } = new();
}

public enum LifeState
{
    Alive,
    Dead
}

/// <summary>Where a return scroll stands: Unscrolling means none is being used.</summary>
public enum ScrollState
{
    Unscrolling
}
