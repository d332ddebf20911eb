// Stands in for the host bot. The values live in memory for the life of the process; there is no
// settings file to write them to.
using System.Globalization;

namespace RSBot.Core;

/// <summary>The settings of the character in game.</summary>
public static class PlayerConfig
{
    private static readonly ConfigStore Store = new();

    public static T Get<T>(string key, T defaultValue = default!) => Store.Get(key, defaultValue);

    public static void Set<T>(string key, T value) => Store.Set(key, value);

    public static void SetArray<T>(string key, IEnumerable<T> values) => Store.SetArray(key, values);

    internal static T[] GetArray<T>(string key) => Store.GetArray<T>(key);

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
            return (T)Parse(text, typeof(T));
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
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
    public void SetArray<T>(string key, IEnumerable<T> values) =>
        Set(key, string.Join(",", values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));

    public T[] GetArray<T>(string key) =>
        Get(key, string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(item => (T)Parse(item, typeof(T)))
            .ToArray();

    private static object Parse(string text, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsEnum
            ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
