// Stands in for the host bot.
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Objects.Skill;

/// <summary>A skill, or a buff on the character.</summary>
public class SkillInfo
{
    public uint Id { get; set; }

    /// <summary>The buff's token, new for every buff the game applies.</summary>
    public uint Token { get; set; }

    /// <summary>The skill's reference data, or null when it is unknown.</summary>
    public RefSkill? Record => Game.ReferenceManager.GetRefSkill(Id);
}
