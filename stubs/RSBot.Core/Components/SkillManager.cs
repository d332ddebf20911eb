// Stands in for the host bot.
namespace RSBot.Core.Components;

/// <summary>Casts the character's skills.</summary>
public static class SkillManager
{
    /// <summary>Holds off the next skill for the time; the stand-in casts none.</summary>
    public static void CancelAction(int milliseconds)
    {
    }
}
