// Stands in for the host bot.
namespace RSBot.Core.Network;

/// <summary>
/// Waits for the server's answer to a sent packet: the first packet of the answer's opcode that
/// the condition takes as a success completes it.
/// </summary>
public class AwaitCallback
{
    private readonly Func<Packet, AwaitCallbackResult> _condition;
    private readonly ManualResetEventSlim _answered = new();

    public AwaitCallback(Func<Packet, AwaitCallbackResult> condition, ushort responseOpcode)
    {
        _condition = condition;
        ResponseOpcode = responseOpcode;
    }

    public ushort ResponseOpcode { get; }

    /// <summary>True once a matching answer came.</summary>
    public bool IsCompleted => _answered.IsSet;

    /// <summary>Blocks until the answer comes or the time runs out; it then waits no more.</summary>
    public void AwaitResponse(int milliseconds)
    {
        _answered.Wait(milliseconds);
        PacketManager.Forget(this);
    }

    /// <summary>Hands an answer to the condition; true when it completed the wait.</summary>
    internal bool Invoke(Packet packet)
    {
        if (_condition(packet) != AwaitCallbackResult.Success)
            return false;

        _answered.Set();
        return true;
    }
}

/// <summary>What the condition of an AwaitCallback makes of an answer.</summary>
public enum AwaitCallbackResult
{
    Success,
    /// <summary>Not the awaited answer: the wait goes on.</summary>
    ConditionFailed
}
