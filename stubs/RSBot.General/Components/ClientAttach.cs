// Stands in for the host bot. No game client is started here: an attached client only changes the
// state the host reports.
using RSBot.Core;
using RSBot.Core.Components;

namespace RSBot.General.Components;

/// <summary>"Go Client": brings the game client to a clientless bot.</summary>
public static class ClientAttach
{
    /// <summary>True while a Go Client is under way.</summary>
    public static bool Running { get; set; }

    /// <summary>Attaches a client to the clientless session; null on success, otherwise busy or not_clientless.</summary>
    public static string? Start()
    {
        if (Running)
            return "busy";
        if (!Game.Clientless)
            return "not_clientless";

        ClientManager.IsRunning = true;
        Game.Clientless = false;
        return null;
    }

    /// <summary>
    /// Logs in again with the client. There is no connection here to drop, so the client is
    /// attached as Start does.
    /// </summary>
    public static string? ReconnectWithClient() => Start();
}
