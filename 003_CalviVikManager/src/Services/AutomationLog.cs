/*
 * Keeps a capped in-memory list of entries and mirrors it to a file holding one JSON object per
 * line. The constructor loads the newest lines from that file. Add appends to both the list and
 * the file, and Clear empties both. The Added and Cleared events let a view follow along.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalviVik.Manager.Services;

/// <summary>
/// An append-only log kept next to the config: the newest <see cref="Keep"/>
/// entries survive a restart, older ones are cut away.
/// </summary>
public class AutomationLog<T> where T : class, IAutomationLogEntry
{
    private const int Keep = 5000;
    private readonly string _path;
    private readonly List<T> _entries = [];

    protected AutomationLog(string path)
    {
        _path = path;
        try
        {
            if (!File.Exists(path))
                return;
            // The whole file is read, but only its last Keep lines are parsed, so a file grown
            // past the cap still yields the newest entries.
            foreach (var line in File.ReadLines(path).TakeLast(Keep))
            {
                // A bad line, such as one half written at a crash, is skipped on its own.
                T? entry;
                try { entry = JsonSerializer.Deserialize<T>(line, JsonOptions); }
                catch (JsonException) { continue; }
                if (entry != null)
                    _entries.Add(entry);
            }
        }
        catch (Exception)
        {
            // A broken log file must not stop the application from starting.
        }
    }

    /// <summary>
    /// Enums are written as their names rather than numbers, in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public IReadOnlyList<T> Entries => _entries;

    public event Action<T>? Added;
    public event Action? Cleared;

    public void Add(T entry)
    {
        _entries.Add(entry);
        // Only the list is trimmed: the file keeps every appended line until Clear deletes it, and
        // a restart reads back just its tail.
        if (_entries.Count > Keep)
            _entries.RemoveRange(0, _entries.Count - Keep);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, JsonSerializer.Serialize(entry, JsonOptions) + Environment.NewLine);
        }
        catch (IOException)
        {
            // The log on disk is a convenience; the view must still update.
        }
        // Raised after the write is attempted, whether or not it succeeded.
        Added?.Invoke(entry);
    }

    public void Clear()
    {
        _entries.Clear();
        try
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
        catch (IOException)
        {
            // Emptying the view matters more than removing the file.
        }
        Cleared?.Invoke();
    }
}
