using RSBot.Core.Plugins;

namespace RSBot.BattleOfInfinity;

/// <summary>
/// The Battle of Infinity and Styria plug-in as the host bot creates it. BoiEngine subscribes
/// the events of both engines, so Styria needs no start of its own.
/// </summary>
public class BoiPlugin : IPlugin
{
    public string InternalName => "RSBot.BattleOfInfinity";

    public void Initialize() => BoiEngine.Initialize();

    public void OnLoadCharacter()
    {
    }
}
