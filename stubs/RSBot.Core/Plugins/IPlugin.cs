// Stands in for the host bot.
namespace RSBot.Core.Plugins;

/// <summary>A plug-in: the host creates it, calls Initialize once, and OnLoadCharacter when a character loads.</summary>
public interface IPlugin
{
    string InternalName { get; }

    void Initialize();

    void OnLoadCharacter();
}
