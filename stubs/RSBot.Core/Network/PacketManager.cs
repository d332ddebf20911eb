// Stands in for the host bot. There is no game server here: the packets sent to the server go to
// the stand-in's server side, and the server's packets come in through HandlePacket.
namespace RSBot.Core.Network;

/// <summary>Sends packets and hands the server's packets to their handlers and waiting callbacks.</summary>
public static class PacketManager
{
    private static readonly List<IPacketHandler> Handlers = new();
    private static readonly List<AwaitCallback> Callbacks = new();

    /// <summary>
    /// The stand-in's server side: it gets each packet sent to the server. Without one the packets
    /// go unanswered.
    /// </summary>
    public static Action<Packet>? Server { get; set; }

    public static void RegisterHandler(IPacketHandler handler)
    {
        lock (Handlers)
            Handlers.Add(handler);
    }

    /// <summary>
    /// Sends a packet. The callbacks wait for the answer from now on, so an answer that comes at
    /// once is not missed.
    /// </summary>
    public static void SendPacket(Packet packet, PacketDestination destination, params AwaitCallback[] callbacks)
    {
        lock (Callbacks)
            Callbacks.AddRange(callbacks);

        // No game client runs here, so a packet to the client goes nowhere.
        if (destination == PacketDestination.Server)
            Server?.Invoke(packet);
    }

    /// <summary>
    /// A packet from the server: each handler of its opcode and each callback waiting for it reads
    /// it from its start. A handler that fails is logged and the others still run.
    /// </summary>
    public static void HandlePacket(Packet packet)
    {
        IPacketHandler[] handlers;
        lock (Handlers)
            handlers = Handlers.Where(h => h.Opcode == packet.Opcode && h.Destination == PacketDestination.Client).ToArray();

        foreach (var handler in handlers)
        {
            try
            {
                handler.Invoke(packet.Copy());
            }
            catch (Exception ex)
            {
                Log.Warn($"[Packet] handler of 0x{packet.Opcode:X4}: {ex.Message}");
            }
        }

        AwaitCallback[] waiting;
        lock (Callbacks)
            waiting = Callbacks.Where(c => c.ResponseOpcode == packet.Opcode).ToArray();

        foreach (var callback in waiting)
        {
            try
            {
                if (callback.Invoke(packet.Copy()))
                    Forget(callback);
            }
            catch (Exception ex)
            {
                Log.Warn($"[Packet] callback of 0x{packet.Opcode:X4}: {ex.Message}");
            }
        }
    }

    internal static void Forget(AwaitCallback callback)
    {
        lock (Callbacks)
            Callbacks.Remove(callback);
    }
}
