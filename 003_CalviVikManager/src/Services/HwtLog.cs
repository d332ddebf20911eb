/*
 * Defines one HWT automation log entry with its display text, and a log class that binds the
 * shared automation log to hwt-log.jsonl under the user directory.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CalviVik.Manager.Services;

public sealed class HwtLogEntry : IAutomationLogEntry
{
    public DateTime Time { get; set; }
    public int Floor { get; set; }
    public string Nick { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public HwtLogLevel Level { get; set; }
    /// <summary>
    /// Prints the day, month and time, then "[floor] " only when the floor is above zero and "nick:
    /// " only when the nick is not empty; floor 0 with an empty nick leaves just the time and text.
    /// </summary>
    public override string ToString() =>
        $"{Time:dd.MM HH:mm:ss}  {(Floor > 0 ? $"[{Floor}] " : string.Empty)}{(Nick.Length > 0 ? Nick + ": " : string.Empty)}{Text}";
}

public sealed class HwtLog : AutomationLog<HwtLogEntry>
{
    public static string FilePath => Path.Combine(ConfigStore.UserDirectory, "Logs", "HWT", "hwt-log.jsonl");
    public HwtLog() : base(FilePath) { }
}
