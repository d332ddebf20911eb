/*
 * Loads and saves the manager's settings as indented JSON, with enums written by name, in a User
 * folder under the program's base directory. When no file exists, Load returns a new config with
 * the default server-to-game pairs added. Otherwise it parses the file, drops blank and duplicate
 * groups and null characters, rebuilds both dictionaries to ignore key case, and adds any missing
 * default pairs. A file that fails to parse is copied to a .bak file, and Load returns a new
 * config without the defaults. Save writes a temporary file and then moves it over the real one.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalviVik.Manager.Models;

namespace CalviVik.Manager.Services;

/// <summary>
/// Manager.json, kept in the User folder next to the program.
/// </summary>
public static class ConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string UserDirectory => Path.Combine(AppContext.BaseDirectory, "User");
    public static string FilePath => Path.Combine(UserDirectory, "Manager.json");

    /// <summary>Load the config and report whether a corrupt file was backed up.</summary>
    public static ManagerConfig Load(out bool recovered)
    {
        recovered = false;
        if (!File.Exists(FilePath))
        {
            var fresh = new ManagerConfig();
            SeedServerGames(fresh);
            return fresh;
        }

        try
        {
            // The fallback covers a file whose whole content is the JSON literal null.
            var config = JsonSerializer.Deserialize<ManagerConfig>(File.ReadAllText(FilePath), JsonOptions)
                         ?? new ManagerConfig();

            // Make sure obvious nulls from a half-written file don't survive.
            config.Groups = config.Groups.Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().ToList();
            config.Characters = config.Characters.Where(c => c != null).ToList();
            // A missing dictionary becomes empty, and lookups ignore case however the parser built
            // it, so "nemrut" finds "Nemrut".
            config.ServerGames = new(config.ServerGames ?? new(), StringComparer.OrdinalIgnoreCase);
            config.GameFolders = new(config.GameFolders ?? new(), StringComparer.OrdinalIgnoreCase);
            SeedServerGames(config);
            return config;
        }
        catch (JsonException)
        {
            // An earlier .bak is overwritten, and the unreadable file stays in place until the
            // next Save.
            File.Copy(FilePath, FilePath + ".bak", overwrite: true);
            recovered = true;
            return new ManagerConfig();
        }
    }

    /// <summary>Which game lives on which server.</summary>
    private static void SeedServerGames(ManagerConfig config)
    {
        // TryAdd keeps any game the user already set for a server and only fills in the missing
        // ones.
        foreach (var server in new[] { "Nemrut", "Lidya", "Knidos", "Karya" })
            config.ServerGames.TryAdd(server, "TRSRO");
        config.ServerGames.TryAdd("Dawn of Valor", "HitSRO");
    }

    public static void Save(ManagerConfig config)
    {
        Directory.CreateDirectory(UserDirectory);
        var tmp = FilePath + ".tmp";
        // If writing fails partway, only the .tmp file is damaged and the previous Manager.json
        // stays intact.
        File.WriteAllText(tmp, JsonSerializer.Serialize(config, JsonOptions));
        File.Move(tmp, FilePath, overwrite: true);
    }

    public static string? ReadBotLanguage()
    {
        var path = Path.Combine(UserDirectory, "Settings.rs");
        if (!File.Exists(path)) return null;
        // A line "RSBot.Language{xx}" yields "xx". TrimEnd strips every trailing brace, and null
        // is returned when no line matches.
        var line = File.ReadAllLines(path).FirstOrDefault(l => l.StartsWith("RSBot.Language{", StringComparison.Ordinal));
        return line?["RSBot.Language{".Length..].TrimEnd('}');
    }
}
