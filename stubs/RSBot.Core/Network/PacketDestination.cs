// Stands in for the host bot.
namespace RSBot.Core.Network;

/// <summary>Where a packet goes: to the game server, or to the game client.</summary>
public enum PacketDestination
{
    Client,
    Server
}
