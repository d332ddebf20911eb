using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RSBot.Core;

/// <summary>
/// Where settings and character files live on disk.
///
/// Flat profiles (anything without '/' in its id) keep the original layout
/// exactly - <c>User/{profile}.rs</c> and <c>User/{profile}/{character}.rs</c>.
///
/// Structured profiles use a four level tree below <c>Profiles</c>:
///   Profiles/{Game}/{Server}/{Branch}/{Node}/settings.rs
///   Profiles/{Game}/{Server}/{Branch}/{Node}/character.rs
/// The '/' in the id is the same thing as the path separator, so an id maps to a
/// folder with no extra table.
/// </summary>
public static class ProfilePaths
{
    /// <summary>The one character in a character folder. Named after what it is rather than
    /// the character, so renaming the character never means renaming its file.</summary>
    public const string CharacterFileName = "character.rs";

    /// <summary>
    /// The separator between the steps of a structured id. It is always '/', whatever the
    /// platform's path separator is.
    /// </summary>
    public const char Separator = '/';
    public const string SettingsFileName = "settings.rs";

    /// <summary>A template the other profiles are copied from. The underscore keeps it
    /// out of every listing in the client.</summary>
    public const string TemplateName = "_Şablon";

    // AppDomain rather than the already resolved game directory, because this
    // has to work before any game installation has been selected.
    private static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Flat profiles, their character folders and Games.json all live under this folder.
    /// </summary>
    public static string UserDirectory => Path.Combine(BaseDirectory, "User");
    public static string Root => Path.Combine(BaseDirectory, "Profiles");
    public static string TemplateDirectory => Path.Combine(Root, TemplateName);

    /// <summary>
    /// A null id counts as flat, because "?." yields null and null == true is false.
    /// </summary>
    public static bool IsStructured(string id) => id?.Contains(Separator) == true;

    /// <summary>
    /// Empty steps are dropped, so "G//S/B/N/" maps to the same folder as "G/S/B/N", which is
    /// Profiles/G/S/B/N.
    /// </summary>
    private static string Folder(string id) =>
        Path.Combine([Root, .. id.Split(Separator, StringSplitOptions.RemoveEmptyEntries)]);

    /// <summary>
    /// The settings file of a profile: settings.rs in its folder for a structured id,
    /// <c>User/{profile}.rs</c> for a flat one.
    /// </summary>
    public static string SettingsFile(string profile) =>
        IsStructured(profile)
            ? Path.Combine(Folder(profile), SettingsFileName)
            : Path.Combine(UserDirectory, profile + ".rs");

    /// <summary>The folder of a profile.</summary>
    public static string ProfileDirectory(string profile) =>
        IsStructured(profile) ? Folder(profile) : Path.Combine(UserDirectory, profile);

    /// <summary>
    /// The file one login of a profile writes its <see cref="Player"/> into. For a flat
    /// profile this is <c>User/{profile}/{character}.rs</c>.
    /// </summary>
    public static string PlayerFile(string profile, string character)
    {
        if (!IsStructured(profile))
            return Path.Combine(UserDirectory, profile, character + ".rs");

        // The folder's own character uses character.rs; any other character that logs in
        // through this profile gets a file named after it.
        if (!string.Equals(CharacterNameOf(profile), character, StringComparison.OrdinalIgnoreCase))
            return Path.Combine(Folder(profile), character + ".rs");

        // Only a character whose name matches the id's third step, ignoring case, gets
        // character.rs.
        return Path.Combine(Folder(profile), CharacterFileName);
    }

    /// <summary>The folder a character key maps to.</summary>
    public static string CharacterDirectory(string key) =>
        IsStructured(key) ? Folder(key) : Path.Combine(UserDirectory, "Characters", key);

    /// <summary>
    /// What one node prefixes its children with. A flat id prefixes with '.', a structured
    /// one with '/', which is exactly the id's own separator: the id is the path.
    /// </summary>
    public static string Prefix(string key) => key + (IsStructured(key) ? Separator : '.');

    /// <summary>
    /// The parent node of a structured profile: its id up to the last '/'. Null for a
    /// flat profile and when no parent remains.
    /// </summary>
    public static string CharacterOf(string profile)
    {
        if (!IsStructured(profile)) return null;

        // IsStructured already guarantees that a '/' exists here.
        var slash = profile.LastIndexOf(Separator);
        // "G/S/B/N" gives "G/S/B". An id that starts with its only '/', such as "/x", gives null
        // rather than an empty string.
        return slash > 0 ? profile[..slash] : null;
    }

    /// <summary>
    /// The character of a structured id: its third step, when it has three steps or more.
    /// Null for a flat id and for shorter ones.
    /// </summary>
    public static string CharacterNameOf(string id)
    {
        // A null id gives no steps and so null. Empty steps are dropped, so "G//S/C" counts as
        // three steps.
        var steps = id?.Split(Separator, StringSplitOptions.RemoveEmptyEntries) ?? [];

        // Three or more steps give the third one, so "G/S/C/N" gives "C". One or two steps give
        // null.
        return steps.Length >= 3 ? steps[2] : null;
    }

    /// <summary>
    /// Every structured profile on disk, as an id: each folder four levels below
    /// <see cref="Root"/> that holds a settings file.
    /// </summary>
    public static List<string> Discover()
    {
        var profiles = new List<string>();

        // A missing Profiles folder gives an empty list rather than an exception.
        if (!Directory.Exists(Root)) return profiles;

        foreach (var game in SubFolders(Root))
        foreach (var server in SubFolders(game))
        foreach (var branch in SubFolders(server))
        foreach (var character in SubFolders(branch))
        {
            // Folders without settings.rs are skipped. On Windows the relative path "G\S\B\N" is
            // joined back into the id "G/S/B/N".
            if (File.Exists(Path.Combine(character, SettingsFileName)))
                profiles.Add(string.Join(Separator,
                    Path.GetRelativePath(Root, character).Split(Path.DirectorySeparatorChar)));
        }

        return profiles;
    }

    /// <summary>The subfolders of a folder, without those starting with '_', so the template
    /// stays out of every listing, not just at the top.</summary>
    private static IEnumerable<string> SubFolders(string path) =>
        Directory.GetDirectories(path).Where(d => !Path.GetFileName(d).StartsWith('_'));

    /// <summary>
    /// A profile is a folder, so its name must be a file name. Invalid file name characters
    /// and '{', '}', '|' are dropped rather than replaced, and surrounding dots and spaces
    /// are trimmed.
    /// </summary>
    public static string ToSegment(string text)
    {
        // The invalid set depends on the platform, so a name accepted on one system can lose
        // characters on another.
        var invalid = Path.GetInvalidFileNameChars();

        var clean = (text ?? string.Empty).Trim()
            .Where(c => !invalid.Contains(c) && c != '{' && c != '}' && c != '|')
            .ToArray();

        // Example: " _a|b. " trims to "_a|b.", loses '|' to give "_ab.", trims the dot to give
        // "_ab", and then returns "ab". Null input gives an empty string.
        var name = new string(clean).Trim('.', ' ');

        // The leading underscore is reserved for the tree's own folders.
        return name.StartsWith('_') ? name.TrimStart('_') : name;
    }

    /// <summary>The id must be a valid name for a folder, one level per step.</summary>
    public static bool IsValidProfile(string profile)
    {
        // Null, empty and whitespace-only ids are rejected before any splitting.
        if (string.IsNullOrWhiteSpace(profile)) return false;

        // A flat id is one file name, so it gets the same character tests as ToSegment, without
        // trimming.
        if (!IsStructured(profile))
            return profile.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                   && profile.IndexOfAny(['{', '}', '|']) < 0;

        // Empty steps are kept here, so a doubled or trailing '/' fails the length or emptiness
        // test.
        var steps = profile.Split(Separator);

        // Four levels, each of which has to come out of ToSegment unchanged.
        return steps.Length == 4 && steps.All(p => p.Length > 0 && ToSegment(p) == p);
    }

    /// <summary>
    /// The key of a character: Game/Server/Character, each step cleaned like a folder name.
    /// </summary>
    public static string CharacterKey(string game, string server, string character) =>
        string.Join(Separator, ToSegment(game), ToSegment(server), ToSegment(character));
}
