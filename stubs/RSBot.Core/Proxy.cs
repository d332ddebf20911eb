// Stands in for the host bot. No game server is reached here: the links are plain state.
namespace RSBot.Core;

/// <summary>The bot's links to the game's gateway and agent servers.</summary>
public class Proxy
{
    public bool IsConnectedToGatewayserver { get; set; }

    /// <summary>The link to the game server the character plays on.</summary>
    public bool IsConnectedToAgentserver { get; set; }

    /// <summary>True between leaving the gateway server and reaching the agent server.</summary>
    public bool IsSwitchingToAgentserver { get; set; }
}
