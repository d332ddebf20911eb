// Stands in for the host bot.
namespace RSBot.Core.Client.ReferenceObjects;

/// <summary>A character level in the reference data.</summary>
public class RefLevel
{
    /// <summary>The experience the level needs.</summary>
    public long Exp_C { get; set; }
}
