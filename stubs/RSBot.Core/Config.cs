// Stands in for the host bot. The values live in memory for the life of the process: Save writes
// no settings file.
using System.Globalization;

namespace RSBot.Core;

/// <summary>The settings of the character in game.</summary>
public static class PlayerConfig
{
    private static readonly ConfigStore Store = new();

    public static T Get<T>(string key, T defaultValue = default!) => Store.Get(key, defaultValue);

    public static void Set<T>(string key, T value) => Store.Set(key, value);

    public static void SetArray(string key, IEnumerable<string> values) => Store.SetArray(key, values);

    internal static string[] GetArray(string key) => Store.GetArray(key);

    /// <summary>Keeps the values; with nothing on disk, neither form writes anything.</summary>
    public static void Save(bool immediately = false)
    {
    }
}

/// <summary>The settings of the bot, shared by every character.</summary>
public static class GlobalConfig
{
    private static readonly ConfigStore Store = new();

    public static T Get<T>(string key, T defaultValue = default!) => Store.Get(key, defaultValue);

    public static void Set<T>(string key, T value) => Store.Set(key, value);

    /// <summary>Keeps the values; with nothing on disk, it writes nothing.</summary>
    public static void Save()
    {
    }
}

/// <summary>
/// Keeps each value as text, as a settings file would, and reads it back as the type asked for
/// with the invariant culture: a value set as "True" reads back as a bool, a Region as its number.
/// </summary>
internal sealed class ConfigStore
{
    private readonly Dictionary<string, string> _values = new();

    public T Get<T>(string key, T defaultValue)
    {
        string? text;
        lock (_values)
            if (!_values.TryGetValue(key, out text))
                return defaultValue;

        // Text that does not read as the type gives the default, like a missing key.
        try
        {
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            return defaultValue;
        }
    }

    public void Set<T>(string key, T value)
    {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        lock (_values)
            _values[key] = text;
    }

    /// <summary>The items are kept comma separated; an empty list clears the key's items.</summary>
    public void SetArray(string key, IEnumerable<string> values) => Set(key, string.Join(",", values));

    public string[] GetArray(string key) => Get(key, string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
}
