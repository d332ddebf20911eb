using RSBot.Core.Network;

namespace RSBot.HolyWaterTemple;

/// <summary>
/// Answer of the server to a teleport (0xB05A), the entry to a floor among them: byte result,
/// 1 when the teleport goes ahead, else a ushort error code (7207: no entries left).
/// </summary>
internal class TeleportAnswerHandler : IPacketHandler
{
    public ushort Opcode => 0xB05A;

    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        if (packet.ReadByte() != 1)
            HwtEngine.OnTeleportRefused(packet.ReadUShort());
    }
}

/// <summary>
/// A skill cast by anyone in sight (0xB070): byte result, 1 when the cast goes ahead, then uint
/// skill and uint caster. The Sphinx's reflecting skills come this way.
/// </summary>
internal class SkillCastHandler : IPacketHandler
{
    public ushort Opcode => 0xB070;

    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        // The Sphinx's skill ids fit in 16 bits; a larger id is another skill.
        if (packet.ReadByte() == 1 && packet.ReadUInt() is var skill and <= ushort.MaxValue)
            HwtEngine.OnSkillCast((ushort)skill);
    }
}
