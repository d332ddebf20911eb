/*
 * Keeps the most recent BOI entries in memory, capped at 2500, and mirrors them to a JSON-lines
 * file. Add queues each entry in _pending. A three-second background dispatcher timer calls Flush,
 * which appends the queue and, once the tracked line count passes the cap, rewrites the file from
 * the newest in-memory entries. Debug entries take a separate text-only path: AddDebug queues
 * formatted lines that FlushDebug appends to a per-day file. Day files older than seven days are
 * deleted at construction. IO errors are swallowed, and whatever is still queued is retried on the
 * next tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using CalviVik.Manager.Localization;

namespace CalviVik.Manager.Services;

public sealed class BoiLogEntry
{
    public DateTime Time { get; set; }

    public string CharacterId { get; set; } = string.Empty;

    public string Nick { get; set; } = string.Empty;

    public string Server { get; set; } = string.Empty;

    public int Round { get; set; }

    public int Rounds { get; set; }

    public string Stage { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BoiLogLevel Level { get; set; }

    public override string ToString()
    {
        // Builds lines such as "[14:03:05] [Nick @ Server] [round text] [Stage] Text". Each
        // bracket after the time appears only when its field is non-empty, or when Round is
        // positive.
        var line = new StringBuilder($"[{Time:HH:mm:ss}]");
        if (Nick.Length > 0)
        {
            // Server is shown only inside the nick bracket, so an entry with a server but no nick
            // omits the server.
            line.Append($" [{Nick}{(Server.Length > 0 ? " @ " + Server : "")}]");
        }

        if (Round > 0)
        {
            line.Append($" [{Loc.Format("BoiLogRound", Round, Rounds)}]");
        }

        if (Stage.Length > 0)
        {
            line.Append($" [{Stage}]");
        }

        return line.Append(' ').Append(Text).ToString();
    }
}

/// <summary>
/// The BOI log: in memory and in Logs/BOI/boi-log.jsonl.
/// </summary>
public sealed class BoiLog
{
    /// <summary>
    /// The same cap bounds both the in-memory list and the number of lines kept when the file is
    /// rewritten.
    /// </summary>
    private const int Keep = 2500;

    private readonly List<BoiLogEntry> _entries = new();
    private readonly List<BoiLogEntry> _pending = new();
    /// <summary>
    /// Number of lines the file is believed to hold, tracked so that trimming never needs a reread;
    /// Clear sets it above Keep to force a rewrite.
    /// </summary>
    private int _fileLines;
    private readonly DispatcherTimer _flush;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public BoiLog(Dispatcher dispatcher)
    {
        // Loads before the timer starts so _fileLines already reflects the existing file when the
        // first Flush runs.
        Load();
        DeleteOldDebugFiles();
        // The tick runs on the given dispatcher's thread, at background priority.
        _flush = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background,
            (_, _) => Flush(), dispatcher);
        _flush.Start();
    }

    public static string FilePath =>
        Path.Combine(ConfigStore.UserDirectory, "Logs", "BOI", "boi-log.jsonl");

    public IReadOnlyList<BoiLogEntry> Entries => _entries;

    public event Action<BoiLogEntry>? Added;

    public event Action? Cleared;

    public void Add(BoiLogEntry entry)
    {
        _entries.Add(entry);
        _pending.Add(entry);
        // Drops the oldest entries. For example, the 2501st entry removes one from the front,
        // while _pending still keeps it so it reaches the file.
        if (_entries.Count > Keep)
        {
            _entries.RemoveRange(0, _entries.Count - Keep);
        }

        // Raised after trimming, so handlers see Entries already capped.
        Added?.Invoke(entry);
    }

    public void Clear()
    {
        _entries.Clear();
        _pending.Clear();
        // With nothing pending and no excess lines, the next Flush writes nothing and leaves no
        // file behind.
        _fileLines = 0;
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch (IOException)
        {
            // A file that could not be deleted is rewritten from memory by the next flush.
            _fileLines = Keep + 1;
        }

        Cleared?.Invoke();
    }

    public void Export(string file, IEnumerable<BoiLogEntry> entries)
    {
        // Each line is the date, then ToString, then the level in parentheses. UTF8Encoding(true)
        // writes a byte-order mark.
        File.WriteAllLines(file, entries.Select(e =>
            $"{e.Time:yyyy-MM-dd} {e} ({e.Level})"), new UTF8Encoding(true));
    }

    public void Flush()
    {
        // Debug lines are flushed on every tick, even when the main log has nothing to write.
        FlushDebug();
        // _fileLines above Keep with nothing pending happens after a failed delete in Clear or a
        // failed rewrite, and still forces the rewrite below.
        if (_pending.Count == 0 && _fileLines <= Keep)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            if (_pending.Count > 0)
            {
                File.AppendAllLines(FilePath, _pending.Select(e =>
                    JsonSerializer.Serialize(e, JsonOptions)));
                // On an append failure this line is not reached, so _pending keeps its entries for
                // the next tick.
                _fileLines += _pending.Count;
                _pending.Clear();
            }

            // Example: a file at 2490 lines gets 20 appended, giving 2510, which is over 2500. The
            // rewrite takes the last 2500 of _entries, which already include the appended ones.
            if (_fileLines > Keep)
            {
                var tmp = FilePath + ".tmp";
                File.WriteAllLines(tmp, _entries.TakeLast(Keep).Select(e =>
                    JsonSerializer.Serialize(e, JsonOptions)));
                // The temp file is written first, so an interrupted write leaves the previous log
                // in place.
                File.Move(tmp, FilePath, true);
                // Min is used because memory can hold fewer than Keep entries, for instance right
                // after a Clear.
                _fileLines = Math.Min(Keep, _entries.Count);
            }
        }
        catch (IOException)
        {
        }
    }

    private void Load()
    {
        if (!File.Exists(FilePath))
        {
            return;
        }

        try
        {
            // Counts every line, including unparsable ones, so trimming follows the real file
            // length.
            _fileLines = File.ReadLines(FilePath).Count();
            // Only the last Keep lines are parsed. A bad line is skipped on its own, and a line
            // holding JSON null fails the pattern and is skipped too.
            foreach (var line in File.ReadLines(FilePath).TakeLast(Keep))
            {
                try
                {
                    if (JsonSerializer.Deserialize<BoiLogEntry>(line, JsonOptions) is { } entry)
                    {
                        _entries.Add(entry);
                    }
                }
                catch (JsonException)
                {
                }
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Pasta do log detalhado: Logs\BOI\boi-debug-AAAA-MM-DD.log, um arquivo por dia.
    /// </summary>
    public static string DebugDirectory =>
        Path.Combine(ConfigStore.UserDirectory, "Logs", "BOI");

    private static string DebugFile(DateTime day) =>
        Path.Combine(DebugDirectory, $"boi-debug-{day:yyyy-MM-dd}.log");

    private readonly List<string> _debugPending = new();

    private const int DebugDays = 7;

    public void AddDebug(BoiLogEntry entry)
    {
        // Overwrites the caller's Level. The entry never enters Entries or the JSON file, yet
        // Added still fires, so listeners see debug entries that Entries lacks.
        entry.Level = BoiLogLevel.Debug;
        _debugPending.Add($"{entry.Time:yyyy-MM-dd} {entry}");
        Added?.Invoke(entry);
    }

    private void FlushDebug()
    {
        if (_debugPending.Count == 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(DebugDirectory);
            File.AppendAllLines(DebugFile(DateTime.Now), _debugPending, new UTF8Encoding(false));
            _debugPending.Clear();
        }
        catch (IOException)
        {
            // no disk: only the recent entries are kept, so the list does not grow forever
            if (_debugPending.Count > 5000)
            {
                // Keeps only the newest 5000 lines.
                _debugPending.RemoveRange(0, _debugPending.Count - 5000);
            }
        }
    }

    private static void DeleteOldDebugFiles()
    {
        try
        {
            if (!Directory.Exists(DebugDirectory))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(DebugDirectory, "boi-debug-*.log"))
            {
                // Age is judged by last write time against local now minus DebugDays.
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-DebugDays))
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
