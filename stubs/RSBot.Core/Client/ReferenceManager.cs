// Stands in for the host bot. The reference data is plain state that the host program and the
// tests fill; nothing is read from the game's files.
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Client;

/// <summary>The game's reference data: skills, levels, regions, places and their names.</summary>
public class ReferenceManager
{
    public Dictionary<uint, RefSkill> Skills { get; } = new();

    public Dictionary<byte, RefLevel> Levels { get; } = new();

    public Dictionary<ushort, RefRegion> Regions { get; } = new();

    /// <summary>The display texts by their code.</summary>
    public Dictionary<string, string> Translations { get; } = new();

    /// <summary>The places a reverse return scroll can take the character to, by id.</summary>
    public Dictionary<int, RefOptionalTeleport> OptionalTeleports { get; } = new();

    public RefSkill? GetRefSkill(uint id) => Skills.GetValueOrDefault(id);

    public RefSkill? GetRefSkill(string codeName) =>
        Skills.Values.FirstOrDefault(skill => skill.Basic_Code == codeName);

    public RefLevel? GetRefLevel(byte level) => Levels.GetValueOrDefault(level);

    public RefRegion? GetRefRegionCode(ushort region) => Regions.GetValueOrDefault(region);

    /// <summary>The text of a code; a code without one is shown as it is.</summary>
    public string GetTranslation(string code) => Translations.GetValueOrDefault(code) ?? code;
}
