// Stands in for the host bot.
namespace RSBot.Core.Client.ReferenceObjects;

/// <summary>A region in the reference data, known by its area code.</summary>
public class RefRegion
{
    public string AreaName { get; set; } = string.Empty;

    public string GetRealName() => Game.ReferenceManager.GetTranslation(AreaName);
}
