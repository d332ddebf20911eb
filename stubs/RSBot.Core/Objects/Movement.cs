// Stands in for the host bot.
namespace RSBot.Core.Objects;

/// <summary>How an entity moves.</summary>
public class Movement
{
    /// <summary>Where the entity is.</summary>
    public Position Source { get; set; }
}
