/*
 * Defines a log entry of time, level, nick and text, and a log keeping such entries in a jsonl
 * file under the user directory.
 */
namespace CalviVik.Manager.Services;

/// <summary>One Styria log entry.</summary>
public sealed class StyriaLogEntry : IAutomationLogEntry
{
  public DateTime Time { get; set; }
  public HwtLogLevel Level { get; set; }
  public string Nick { get; set; } = string.Empty;
  public string Text { get; set; } = string.Empty;
  /// <summary>
  /// The nick and a colon are added only when the nick is non-empty.
  /// </summary>
  public override string ToString() => $"{Time:dd.MM HH:mm:ss}  {(Nick.Length > 0 ? Nick + ": " : string.Empty)}{Text}";
}

/// <summary>Styria log, kept in a jsonl file.</summary>
public sealed class StyriaLog : AutomationLog<StyriaLogEntry>
{
  public StyriaLog() : base(FilePath) { }
  public static string FilePath => Path.Combine(ConfigStore.UserDirectory, "Logs", "Styria", "styria-log.jsonl");
}
