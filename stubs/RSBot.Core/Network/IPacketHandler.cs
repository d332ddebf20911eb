// Stands in for the host bot.
namespace RSBot.Core.Network;

/// <summary>Reads the packets of one opcode; registered with PacketManager.RegisterHandler.</summary>
public interface IPacketHandler
{
    ushort Opcode { get; }

    /// <summary>Client for the server's packets on their way to the game client.</summary>
    PacketDestination Destination { get; }

    void Invoke(Packet packet);
}
