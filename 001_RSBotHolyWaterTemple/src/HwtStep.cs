namespace RSBot.HolyWaterTemple;

/// <summary>
/// One line of a gate or floor script: the host's script command and its arguments.
/// </summary>
internal sealed class HwtStep
{
    public string Command { get; init; } = string.Empty;
    public string[] Arguments { get; init; } = [];

    /// <summary>The step as its script line, e.g. "attackarea 30" in the trace.</summary>
    public override string ToString() =>
        Arguments.Length == 0 ? Command : $"{Command} {string.Join(" ", Arguments)}";
}
