// Stands in for the host bot. The profile list is read from the files the bot and the manager
// share; the selection is plain state that the host program sets.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RSBot.General")]

namespace RSBot.Core.Components;

/// <summary>
/// The bot's profiles: "User/Profiles.rs" lists them ("RSBot.Profiles", separated by '|'),
/// "Default" always among them, and the structured profiles that ProfilePaths finds on disk.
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
    public static string[] GetProfilesOf(string character) =>
        _profiles.Where(p => p.StartsWith(ProfilePaths.Prefix(character), StringComparison.OrdinalIgnoreCase)).ToArray();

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

    private static List<string> ReadProfiles()
    {
        var profiles = ReadSettings(Path.Combine(ProfilePaths.UserDirectory, "Profiles.rs")).TryGetValue("RSBot.Profiles", out var list)
            ? list.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList()
            : new List<string>();
        if (!profiles.Contains(DefaultProfile))
            profiles.Insert(0, DefaultProfile);

        profiles.AddRange(ProfilePaths.Discover().Where(id => !profiles.Contains(id, StringComparer.OrdinalIgnoreCase)).ToArray());
        return profiles;
    }
}
