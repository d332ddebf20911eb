// Stands in for the host bot.
namespace RSBot.Core.Client.ReferenceObjects;

/// <summary>A skill in the reference data.</summary>
public class RefSkill
{
    public uint ID { get; set; }

    public string Basic_Code { get; set; } = string.Empty;
}
