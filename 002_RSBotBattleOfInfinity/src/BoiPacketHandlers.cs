using RSBot.Core;
using RSBot.Core.Network;

namespace RSBot.BattleOfInfinity;

/// <summary>
/// Answer of the Arena Manager to the entry request 0x705A (0xB05A): byte result, 1 when the
/// character goes in, else a ushort error code. The entry codes of BoiData (39, 40, …) are its
/// low byte: 7207 (0x1C27) is 39, no runs left today.
/// </summary>
internal class EntryAnswerHandler : IPacketHandler
{
    public ushort Opcode => 0xB05A;

    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        if (packet.ReadByte() != 1)
            BoiEngine.OnRegisterAnswer((byte)packet.ReadUShort());
    }
}

/// <summary>
/// A skill cast by anyone in sight (0xB070): byte result, 1 when the cast goes ahead, then uint
/// skill and uint caster. Only the character's own casts start a cooldown.
/// </summary>
internal class OwnCastHandler : IPacketHandler
{
    public ushort Opcode => 0xB070;

    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        if (packet.ReadByte() != 1)
            return;
        var skill = packet.ReadUInt();
        if (Game.Player != null && packet.ReadUInt() == Game.Player.UniqueId)
            BoiEngine.OnOwnCast(skill);
    }
}

/// <summary>
/// Stage notice of the battle that 0x7588 01 starts (0x3588): byte stage, byte 1 when the last
/// stage is done.
/// </summary>
internal class StageHandler : IPacketHandler
{
    public ushort Opcode => 0x3588;

    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var stage = packet.ReadByte();
        BoiEngine.OnStage(stage, packet.ReadByte() == 1);
    }
}

/// <summary>Answer of the game to the party invite 0x7060 (0xB060).</summary>
internal class InviteAnswerHandler : IPacketHandler
{
    public ushort Opcode => 0xB060;

    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet) => BoiEngine.OnInviteAnswer(packet);
}

/// <summary>
/// The Styria notices (0x34D2): the answer to the registration 0x74D3 (FF 04 …), the match time
/// and the scores. OnNotice takes only the time and score notices; OnRegisterAnswer takes any
/// while a registration waits for its answer.
/// </summary>
internal class StyriaNoticeHandler : IPacketHandler
{
    public ushort Opcode => 0x34D2;

    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var data = packet.GetBytes();
        StyriaEngine.OnRegisterAnswer(data);
        StyriaEngine.OnNotice(data);
    }
}
