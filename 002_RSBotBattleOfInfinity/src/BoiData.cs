/*
 * Supplies fixed arena values and derives per-bracket identifiers from a character level. Bracket
 * turns a level into a bracket, which, with the solo or party choice, builds register type ids,
 * NPC code names and skill lists. A bracket of 0 passes through unchanged, giving register type 0
 * and names containing _0_.
 */
namespace RSBot.BattleOfInfinity;

using System.Collections.Generic;
using RSBot.Core.Objects;

internal static class BoiData
{
    public const string ArenaManager = "NPC_BATTLE_ARENA_MANAGER";
    public const string MorphSkillPrefix = "SKILL_MUHAN";
    public const byte RefusedCannotReenterYet = 60;
    public const byte RefusedNotInParty = 42;
    public const byte RefusedLevel = 44;
    public const byte RefusedTooManyTimes = 39;
    public const byte RefusedMasterFirst = 40;
    public const byte RefusedInParty = 66;
    public const byte RefusedJobSuit = 43;

    public static Position Entrance => new(14675f, 2592f, default);
    public static Position MorphStones => new(14709f, 2592f, default);
    public static Position Approach => new(14730f, 2587f, default);
    public static Position Center => new(14737f, 2593f, default);
    public static Position PickArea => new(14762f, 2592f, default);

    /// <summary>
    /// Ten-level inclusive ranges map to their midpoint, so level 81 gives 85; levels below 71 or
    /// above 110 give 0.
    /// </summary>
    public static int Bracket(int level) =>
        level switch
        {
            >= 71 and <= 80 => 75,
            >= 81 and <= 90 => 85,
            >= 91 and <= 100 => 95,
            >= 101 and <= 110 => 105,
            _ => 0
        };

    /// <summary>
    /// Party at bracket 85 gives 231 and solo gives 229; any other bracket gives 0.
    /// </summary>
    public static uint RegisterType(bool party, int bracket) =>
        party
            ? (uint)(bracket switch { 75 => 230, 85 => 231, 95 => 234, 105 => 235, _ => 0 })
            : (uint)(bracket switch { 75 => 228, 85 => 229, 95 => 232, 105 => 233, _ => 0 });

    private static string Kind(bool party) => party ? "PARTY" : "SOLO";

    public static string DungeonManager(bool party, int bracket) =>
        $"NPC_MUHAN_{Kind(party)}_{bracket}_MANAGER";

    public static string MorphStone(bool party, int bracket, string morph) =>
        $"NPC_MUHAN_CHANGE_{Kind(party)}_{bracket}_{morph}";

    public static uint[] AttackSkills(bool party, int bracket, string morph)
    {
        var skillIds = new List<uint>();
        // ATTACK02 is tried before ATTACK01 and unresolved names are skipped, so the array holds
        // zero to two ids in that order.
        foreach (var suffix in new[] { "ATTACK02", "ATTACK01" })
        {
            var skill = RSBot.Core.Game.ReferenceManager.GetRefSkill(
                $"SKILL_MUHAN_{Kind(party)}_{morph}_{bracket}_{suffix}");
            if (skill is not null)
                skillIds.Add(skill.ID);
        }

        return skillIds.ToArray();
    }

    public static uint[] HighestAttackSkills(bool party, int bracket, string morph)
    {
        // Party bracket-105 morph B skills come first; the caller's arguments are used only when
        // none of those resolve.
        var top = AttackSkills(party: true, 105, "B");
        return top.Length > 0 ? top : AttackSkills(party, bracket, morph);
    }

    public static readonly ushort[] Regions = [27091, 27092];
}
