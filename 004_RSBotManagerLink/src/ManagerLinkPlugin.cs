using RSBot.BattleOfInfinity;
using RSBot.Core.Components;
using RSBot.Core.Plugins;
using RSBot.HolyWaterTemple;

namespace RSBot.ManagerLink;

/// <summary>
/// Connects a bot process launched by OneBot.Manager.
///
/// A private named pipe gives the manager commands and returns status.
/// </summary>
public class ManagerLinkPlugin : IPlugin
{
    public string InternalName => "RSBot.ManagerLink";

    public void Initialize()
    {
        // The link reports busy while any of these three modes is active.
        AutomationLink.Busy = () => BoiApi.Active || HwtApi.Active || StyriaApi.Active;
        AutomationLink.ExitStayClosed = BotController.ExitStayClosed;
        // Returns at once unless the process was started by the manager.
        ManagerClient.Start();
    }

    public void OnLoadCharacter()
    {
    }
}
