// Stands in for the host bot.
using RSBot.Core;
using RSBot.Core.Components;

namespace RSBot.General.Components;

/// <summary>The login and the connection to the game.</summary>
public static class GeneralManager
{
    /// <summary>Connected to the gateway or the game server.</summary>
    public static bool IsConnected => Kernel.Proxy.IsConnectedToGatewayserver || Kernel.Proxy.IsConnectedToAgentserver;

    /// <summary>The place in the login queue, or null when not queued.</summary>
    public static string? QueuePosition { get; set; }

    /// <summary>Closes the game client and goes on playing without it.</summary>
    public static void GoClientless()
    {
        ClientManager.Kill();
        Game.Clientless = true;
    }
}
