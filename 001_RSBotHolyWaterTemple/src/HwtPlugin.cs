using RSBot.Core.Plugins;

namespace RSBot.HolyWaterTemple;

/// <summary>
/// The Holy Water Temple plug-in as the host bot creates it. The runs themselves are started by
/// the manager through HwtApi.
/// </summary>
public class HwtPlugin : IPlugin
{
    public string InternalName => "RSBot.HolyWaterTemple";

    public void Initialize() => HwtEngine.Initialize();

    public void OnLoadCharacter()
    {
    }
}
