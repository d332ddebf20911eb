// Stands in for the host bot. The profile list is read from the files the bot and the manager
// share; the selection is plain state that the host program sets.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RSBot.General")]

namespace RSBot.Core.Components;

/// <summary>
/// The bot's profiles: "User/Profiles.rs" lists them ("RSBot.Profiles", separated by '|'),
/// "Default" always among them, and a structured profile is a folder four levels below "Profiles"
/// that holds settings.rs.
/// </summary>
public static class ProfileManager
{
    public const string DefaultProfile = "Default";

    private static List<string> _profiles = ReadProfiles();

    public static string SelectedProfile { get; set; } = DefaultProfile;

    /// <summary>The character the automatic login picks.</summary>
    public static string? SelectedCharacter { get; set; }

    /// <summary>The character whose profiles are in use, e.g. "Bob@EU_1".</summary>
    public static string? CurrentCharacter { get; set; }

    public static bool ProfileExists(string? profile) =>
        profile != null && _profiles.Contains(profile, StringComparer.OrdinalIgnoreCase);

    public static void ReloadProfiles() => _profiles = ReadProfiles();

    /// <summary>The profiles the character owns: those named with its prefix, "key." or "key/".</summary>
    public static string[] GetProfilesOf(string character)
    {
        var prefix = character + (character.Contains('/') ? '/' : '.');
        return _profiles.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>The settings file of a profile: User/{profile}.rs, or settings.rs in a structured profile's folder.</summary>
    internal static string SettingsFile(string profile) =>
        profile.Contains('/')
            ? Path.Combine([ProfilesDirectory, .. profile.Split('/', StringSplitOptions.RemoveEmptyEntries), "settings.rs"])
            : Path.Combine(UserDirectory, profile + ".rs");

    /// <summary>Reads a settings file's "key{value}" lines; the first of a repeated key counts.</summary>
    internal static Dictionary<string, string> ReadSettings(string file)
    {
        var values = new Dictionary<string, string>();
        if (!File.Exists(file))
            return values;

        foreach (var line in File.ReadAllLines(file))
        {
            var open = line.IndexOf('{');
            var close = open > 0 ? line.IndexOf('}', open) : -1;
            if (open > 0)
                values.TryAdd(line[..open], close < 0 ? line[(open + 1)..] : line[(open + 1)..close]);
        }

        return values;
    }

    private static string UserDirectory => Path.Combine(AppContext.BaseDirectory, "User");

    private static string ProfilesDirectory => Path.Combine(AppContext.BaseDirectory, "Profiles");

    private static List<string> ReadProfiles()
    {
        var profiles = ReadSettings(Path.Combine(UserDirectory, "Profiles.rs")).TryGetValue("RSBot.Profiles", out var list)
            ? list.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList()
            : new List<string>();
        if (!profiles.Contains(DefaultProfile))
            profiles.Insert(0, DefaultProfile);

        // Folders starting with '_' (the template) are no profiles.
        if (Directory.Exists(ProfilesDirectory))
            profiles.AddRange(Directory.EnumerateFiles(ProfilesDirectory, "settings.rs", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(ProfilesDirectory, Path.GetDirectoryName(file)!).Split(Path.DirectorySeparatorChar))
                .Where(steps => steps.Length == 4 && !steps.Any(step => step.StartsWith('_')))
                .Select(steps => string.Join('/', steps))
                .Where(id => !profiles.Contains(id, StringComparer.OrdinalIgnoreCase))
                .ToArray());

        return profiles;
    }
}
