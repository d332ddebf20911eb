// Stands in for the host bot.
using System.Runtime.InteropServices;

namespace RSBot.Core.Network;

/// <summary>
/// A game packet: an opcode and its fields, little-endian. Fields are written in turn and read
/// back in the same order.
/// </summary>
public class Packet
{
    private readonly List<byte> _data;
    private int _readPosition;

    /// <summary>A new packet; no security layer runs here, so <c>encrypted</c> changes nothing.</summary>
    public Packet(ushort opcode, bool encrypted = false)
        : this(opcode, Array.Empty<byte>())
    {
    }

    private Packet(ushort opcode, byte[] data)
    {
        Opcode = opcode;
        _data = new List<byte>(data);
    }

    public ushort Opcode { get; }

    /// <summary>The fields as the game sends them.</summary>
    public byte[] GetBytes() => _data.ToArray();

    /// <summary>The same packet, to be read from its start.</summary>
    internal Packet Copy() => new(Opcode, GetBytes());

    public byte ReadByte() => Read<byte>();

    public ushort ReadUShort() => Read<ushort>();

    public uint ReadUInt() => Read<uint>();

    public void WriteByte(byte value) => Write(value);

    public void WriteUShort(ushort value) => Write(value);

    public void WriteUInt(uint value) => Write(value);

    public void WriteInt(int value) => Write(value);

    public void WriteFloat(float value) => Write(value);

    private T Read<T>() where T : unmanaged
    {
        var size = Marshal.SizeOf<T>();
        if (_readPosition + size > _data.Count)
            throw new EndOfStreamException($"packet 0x{Opcode:X4} has no {typeof(T).Name} at {_readPosition}");

        var value = MemoryMarshal.Read<T>(CollectionsMarshal.AsSpan(_data).Slice(_readPosition, size));
        _readPosition += size;
        return value;
    }

    // MemoryMarshal keeps the machine's byte order, which is little-endian on every platform .NET
    // runs the bot on.
    private void Write<T>(T value) where T : unmanaged
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        MemoryMarshal.Write(bytes, in value);
        _data.AddRange(bytes);
    }
}
