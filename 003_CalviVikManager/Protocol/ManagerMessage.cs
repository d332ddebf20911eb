namespace CalviVik.Manager.Protocol;

/// <summary>
/// One message on the pipe. Type is hello, status, event, command or result; each type uses
/// only some of the members.
/// </summary>
public sealed class ManagerMessage
{
    public string Type { get; set; } = "";

    /// <summary>The bot's process id, in the hello.</summary>
    public int ProcessId { get; set; }

    public string? Profile { get; set; }

    public string? Character { get; set; }

    public BotStatus? Status { get; set; }

    /// <summary>Pairs a result with its command.</summary>
    public string? CommandId { get; set; }

    /// <summary>The command's name, the event's name, or in a result the command answered.</summary>
    public string? Command { get; set; }

    public string? Argument { get; set; }

    public bool Success { get; set; }

    /// <summary>The plug-in's error code; the manager shows it as the Loc key Err_ + code.</summary>
    public string? Error { get; set; }

    public string? Data { get; set; }
}
