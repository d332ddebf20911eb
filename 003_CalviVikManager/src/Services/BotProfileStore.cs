/*
 * Keeps bot profiles, per-character login settings and encrypted account lists on disk, all in a
 * line format of key{value} read by ReadConfig and written by WriteConfig. Profiles.rs in the user
 * directory holds the "|"-separated profile list and the selected profile. Each profile has its
 * own settings file, and each character key has a directory with login.rs and autologin.data.
 * SaveCharacter splits the values from ProfileValues by LoginKeys between the profile file and the
 * login file, and ReadProfileSettings joins them again by laying the login file over the profile
 * file. Every list change reads Profiles.rs, edits it and rewrites it whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CalviVik.Manager.Models;
using RSBot.Core.Network.Protocol;

namespace CalviVik.Manager.Services;

/// <summary>
/// Form-side view of a profile's options. ReadProfileSettings fills it and ProfileValues turns it
/// back into config keys.
/// </summary>
public class ProfileSettings
{
    public const string AnyIp = "0.0.0.0";

    public string ClientType { get; set; }
    public string SilkroadDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Default key used when a profile has none; ReadProfileSettings applies the same fallback.
    /// </summary>
    public string Pk2Key { get; set; } = "169841";
    public string InstallId { get; set; } = string.Empty;
    public string GatewayName { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public int DivisionIndex { get; set; }
    public int GatewayIndex { get; set; }
    public bool ReturnOnLogin { get; set; }
    public bool ReconnectOnDisconnect { get; set; } = true;
    public bool HideClient { get; set; }
    public bool StartBot { get; set; }
    /// <summary>
    /// A blank value is replaced by AnyIp when written, so the config never holds an empty bind
    /// address.
    /// </summary>
    public string BindIp { get; set; } = AnyIp;

    /// <summary>
    /// Returns the option keys written straight from the flags. bool.ToString gives "True"/"False",
    /// which ReadProfileSettings reads back with bool.TryParse.
    /// </summary>
    public Dictionary<string, string> OptionValues()
    {
        return new()
        {
            ["RSBot.General.UseReturnScroll"] = ReturnOnLogin.ToString(),
            ["RSBot.General.ReconnectOnDisconnect"] = ReconnectOnDisconnect.ToString(),
            ["RSBot.General.HideOnStartClient"] = HideClient.ToString(),
            ["RSBot.General.StartBot"] = StartBot.ToString(),
            ["RSBot.Network.BindIp"] = string.IsNullOrWhiteSpace(BindIp) ? AnyIp : BindIp.Trim()
        };
    }
}

/// <summary>
/// Builds the single pipe-separated proxy value the bot reads, and converts stored proxy passwords.
/// </summary>
public static class ProxyFormat
{
    public const string Key = "RSBot.Network.Proxy";

    /// <summary>
    /// Six fields joined by "|": enabled flag, host, port, username, decoded password and version.
    /// A null proxy gives "False||0|||5", a disabled entry with empty host and credentials, port 0
    /// and a fixed last field.
    /// </summary>
    public static string ToBotValue(ProxyEntry proxy)
    {
        return proxy == null
            ? $"{false}||0|||5"
            : $"{true}|{proxy.Host}|{proxy.Port}|{proxy.Username}|{DecodePassword(proxy.Password)}|{proxy.Version}";
    }

    // Proxy passwords are stored Blowfish-encrypted and Base64-encoded.
    public static string EncodePassword(string password)
    {
        // An empty or null password stays empty rather than being encoded.
        return string.IsNullOrEmpty(password)
            ? string.Empty
            : Convert.ToBase64String(new Blowfish().Encode(System.Text.Encoding.UTF8.GetBytes(password)));
    }

    /// <summary>
    /// Returns an empty string for empty input, for text that is not valid Base64 and when Decode
    /// returns null. Trailing NUL characters are trimmed from the decoded text.
    /// </summary>
    public static string DecodePassword(string encoded)
    {
        if (string.IsNullOrEmpty(encoded))
        {
            return string.Empty;
        }

        try
        {
            var bytes = new Blowfish().Decode(Convert.FromBase64String(encoded));
            return bytes == null ? string.Empty : System.Text.Encoding.UTF8.GetString(bytes).Trim('\0');
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }
}

public static class BotProfileStore
{
    /// <summary>
    /// Names ToProfileName will not return unchanged; the check ignores case.
    /// </summary>
    private static readonly string[] ReservedNames = { "Profiles", "Settings", "Manager" };

    /// <summary>
    /// Keys stored per character in login.rs instead of the shared profile file. SaveCharacter and
    /// LoginValues use this list to split values.
    /// </summary>
    public static readonly string[] LoginKeys =
    {
        "RSBot.Game.ClientType",
        "RSBot.Game.InstallId",
        "RSBot.Game.GatewayName",
        "RSBot.SilkroadDirectory",
        "RSBot.SilkroadExecutable",
        "RSBot.Pk2Key",
        "RSBot.DivisionIndex",
        "RSBot.GatewayIndex",
        "RSBot.General.EnableAutomatedLogin",
        "RSBot.General.AutoLoginAccountUsername",
        "RSBot.Network.BindIp",
        ProxyFormat.Key
    };

    public const string DefaultProfile = "Default";

    /// <summary>
    /// Central list file shared by every profile operation in this class.
    /// </summary>
    private static string ProfilesFile => Path.Combine(ConfigStore.UserDirectory, "Profiles.rs");

    /// <summary>
    /// These three members hand off directly to ProfilePaths, so profile locations and validity are
    /// decided there.
    /// </summary>
    public static string ProfileFile(string profile)
    {
        return RSBot.Core.ProfilePaths.SettingsFile(profile);
    }

    public static string ProfileDirectory(string profile)
    {
        return RSBot.Core.ProfilePaths.ProfileDirectory(profile);
    }

    public static bool IsValidProfile(string profile)
    {
        return RSBot.Core.ProfilePaths.IsValidProfile(profile);
    }

    /// <summary>
    /// Each line is key{value}. A line with no '{', or with '{' first (empty key), is skipped. The
    /// value ends at the first '}' after '{', or at the line end if there is none. Example:
    /// "RSBot.Pk2Key{abc}" gives key "RSBot.Pk2Key", value "abc". On a repeated key the first line
    /// wins. A missing file gives an empty dictionary.
    /// </summary>
    public static Dictionary<string, string> ReadConfig(string file)
    {
        var values = new Dictionary<string, string>();
        if (!File.Exists(file))
        {
            return values;
        }

        foreach (var line in File.ReadAllLines(file))
        {
            var braceIndex = line.IndexOf('{');
            if (braceIndex <= 0)
            {
                continue;
            }

            var closeIndex = line.IndexOf('}', braceIndex);
            var key = line.Substring(0, braceIndex);
            var value = closeIndex < 0
                ? line.Substring(braceIndex + 1)
                : line.Substring(braceIndex + 1, closeIndex - braceIndex - 1);
            values.TryAdd(key, value);
        }

        return values;
    }

    /// <summary>
    /// Creates the parent directory and rewrites the whole file with keys sorted, so the order of
    /// the input dictionary does not matter.
    /// </summary>
    public static void WriteConfig(string file, Dictionary<string, string> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllLines(file, values.OrderBy(v => v.Key).Select(v => $"{v.Key}{{{v.Value}}}"));
    }

    /// <summary>
    /// Default is put first when the stored list lacks it (exact case). Then profiles found on disk
    /// by ProfilePaths.Discover are appended, matched ignoring case. Example: stored "A|B" gives
    /// ["Default","A","B"] plus any discovered names.
    /// </summary>
    public static string[] GetProfiles()
    {
        var profiles = ReadConfig(ProfilesFile).TryGetValue("RSBot.Profiles", out var value)
            ? value.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList()
            : new List<string>();

        if (!profiles.Contains(DefaultProfile))
        {
            profiles.Insert(0, DefaultProfile);
        }

        foreach (var name in RSBot.Core.ProfilePaths.Discover())
        {
            if (!profiles.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                profiles.Add(name);
            }
        }

        return profiles.ToArray();
    }

    /// <summary>
    /// Replaces both the list and the selection; other keys in Profiles.rs are kept.
    /// </summary>
    public static void SetProfileList(IEnumerable<string> profiles, string selected)
    {
        var values = ReadConfig(ProfilesFile);
        values["RSBot.Profiles"] = string.Join("|", profiles);
        values["RSBot.SelectedProfile"] = selected;
        WriteConfig(ProfilesFile, values);
    }

    public static string GetSelectedProfile()
    {
        var values = ReadConfig(ProfilesFile);
        // A missing or empty selection falls back to Default.
        return values.TryGetValue("RSBot.SelectedProfile", out var value) && value.Length > 0
            ? value
            : DefaultProfile;
    }

    public static void SetSelectedProfile(string profile)
    {
        var values = ReadConfig(ProfilesFile);
        values["RSBot.SelectedProfile"] = profile;
        WriteConfig(ProfilesFile, values);
    }

    // A character is identified by "<nick>@<server>", with dots in the server name replaced.
    public static string CharacterKey(string nick, string server)
    {
        // Example: nick " Bob ", server "EU.1" gives "Bob@EU_1", then ToProfileName strips invalid
        // characters. An empty nick gives an empty key; an empty server gives the nick alone.
        nick = nick?.Trim() ?? string.Empty;
        server = (server?.Trim() ?? string.Empty).Replace('.', '_');
        return nick.Length == 0 ? string.Empty : ToProfileName(server.Length == 0 ? nick : $"{nick}@{server}");
    }

    public static string FindProfileOfCharacter(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var owned = ProfilesOfCharacter(key);
        // Prefers the character's own Default profile (ProfilePaths.Prefix of the key plus
        // "Default"), otherwise the first profile carrying that prefix. Returns null if there is
        // none.
        return owned.FirstOrDefault(p => p.Equals(RSBot.Core.ProfilePaths.Prefix(key.Trim()) + DefaultProfile, StringComparison.OrdinalIgnoreCase))
               ?? owned.FirstOrDefault();
    }

    /// <summary>
    /// Strips the character's prefix, ignoring case, for display. A profile without that prefix, or
    /// a blank key, is returned as given.
    /// </summary>
    public static string DisplayName(string key, string profile)
    {
        key = key?.Trim();
        var prefix = string.IsNullOrEmpty(key) ? null : RSBot.Core.ProfilePaths.Prefix(key);
        return prefix == null || profile == null || !profile.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? profile
            : profile.Substring(prefix.Length);
    }

    /// <summary>
    /// Maps a displayed name back to the stored profile name, roughly the reverse of DisplayName.
    /// Blank input, a blank key or a name that already has the prefix comes back trimmed and
    /// otherwise unchanged.
    /// </summary>
    public static string StoredName(string key, string shown)
    {
        key = key?.Trim();
        shown = shown?.Trim() ?? string.Empty;
        if (shown.Length == 0 || string.IsNullOrEmpty(key) || shown.StartsWith(RSBot.Core.ProfilePaths.Prefix(key), StringComparison.OrdinalIgnoreCase))
        {
            return shown;
        }

        // A profile that already exists keeps its name.
        if ((shown.Contains('.') || RSBot.Core.ProfilePaths.IsStructured(shown)) &&
            GetProfiles().Contains(shown, StringComparer.OrdinalIgnoreCase))
        {
            return shown;
        }

        // Example for a key that is not structured: key "Bob", shown "Farm" gives "Bob.Farm".
        return RSBot.Core.ProfilePaths.IsStructured(key)
            ? RSBot.Core.ProfilePaths.Prefix(key) + RSBot.Core.ProfilePaths.ToSegment(shown)
            : ToProfileName(key) + "." + shown; // legacy character: keep its old profiles named as before
    }

    public static string[] ProfilesOfCharacter(string key)
    {
        // Blank keys own nothing; otherwise this filters GetProfiles by the key's prefix, ignoring
        // case.
        return string.IsNullOrWhiteSpace(key)
            ? Array.Empty<string>()
            : GetProfiles().Where(p => p.StartsWith(RSBot.Core.ProfilePaths.Prefix(key.Trim()), StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    public static string ToProfileName(string text)
    {
        // Removes characters invalid in file names, plus '|' (the list separator in Profiles.rs)
        // and braces (the value delimiters of the config format).
        var name = new string((text ?? string.Empty)
            .Trim()
            .Where(c => !Path.GetInvalidFileNameChars().Contains(c) && c != '|' && c != '{' && c != '}')
            .ToArray());
        // Example: "Settings" becomes "Character_Settings", and an empty result becomes
        // "Character_".
        if (name.Length == 0 || ReservedNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            name = "Character_" + name;
        }

        return name;
    }

    /// <summary>
    /// Throws IOException when the target settings file already exists, so no profile is
    /// overwritten. It copies the source settings and the nick's player file when they exist.
    /// EnsureProfile then adds the name to the list and only uses the template when nothing was
    /// copied.
    /// </summary>
    public static void CreateProfileFrom(string source, string profile, string nick)
    {
        if (File.Exists(ProfileFile(profile)))
        {
            throw new IOException(profile + ".rs");
        }

        Directory.CreateDirectory(ProfileDirectory(profile));
        if (File.Exists(ProfileFile(source)))
        {
            File.Copy(ProfileFile(source), ProfileFile(profile));
        }

        var sourcePlayerFile = RSBot.Core.ProfilePaths.PlayerFile(source, nick);
        if (File.Exists(sourcePlayerFile))
        {
            File.Copy(sourcePlayerFile, RSBot.Core.ProfilePaths.PlayerFile(profile, nick));
        }

        EnsureProfile(profile);
    }

    /// <summary>
    /// Only structured profiles can be renamed. The error is "invalid", "exists" or "missing", and
    /// the method returns false before anything is changed.
    /// </summary>
    public static bool RenameProfile(string profile, string newProfile, out string error)
    {
        error = null;
        if (!RSBot.Core.ProfilePaths.IsStructured(profile) || !IsValidProfile(newProfile))
        {
            error = "invalid";
            return false;
        }

        if (GetProfiles().Contains(newProfile, StringComparer.OrdinalIgnoreCase) ||
            Directory.Exists(ProfileDirectory(newProfile)))
        {
            error = "exists";
            return false;
        }

        if (!Directory.Exists(ProfileDirectory(profile)))
        {
            error = "missing";
            return false;
        }

        // The directory is moved before the list is touched, so if the move throws, Profiles.rs
        // still names the old profile.
        Directory.Move(ProfileDirectory(profile), ProfileDirectory(newProfile));

        var values = ReadConfig(ProfilesFile);
        var profiles = values.TryGetValue("RSBot.Profiles", out var value)
            ? value.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList()
            : new List<string>();

        // Names are replaced ignoring case. A renamed profile that was only found on disk and not
        // stored in the list is appended.
        profiles = profiles.Select(p => string.Equals(p, profile, StringComparison.OrdinalIgnoreCase) ? newProfile : p).ToList();
        if (!profiles.Contains(newProfile, StringComparer.OrdinalIgnoreCase))
        {
            profiles.Add(newProfile);
        }

        values["RSBot.Profiles"] = string.Join("|", profiles);
        // The selection follows the rename only when it pointed at the old name.
        if (values.TryGetValue("RSBot.SelectedProfile", out var selected) &&
            string.Equals(selected, profile, StringComparison.OrdinalIgnoreCase))
        {
            values["RSBot.SelectedProfile"] = newProfile;
        }

        WriteConfig(ProfilesFile, values);
        return true;
    }

    public static void DeleteProfile(string profile)
    {
        // The name leaves the list first. Only structured profiles also have their folder sent to
        // the recycle bin, with only error dialogs shown.
        RemoveFromList(profile);
        if (RSBot.Core.ProfilePaths.IsStructured(profile) && Directory.Exists(ProfileDirectory(profile)))
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                ProfileDirectory(profile),
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }
    }

    // Drops a profile name from the switcher list without touching its folder.
    public static void RemoveFromList(string profile)
    {
        // Default is never removed, and if no list is stored nothing is written.
        if (string.Equals(profile, DefaultProfile, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var values = ReadConfig(ProfilesFile);
        if (!values.TryGetValue("RSBot.Profiles", out var profiles))
        {
            return;
        }
        var names = profiles.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !string.Equals(p, profile, StringComparison.OrdinalIgnoreCase));
        values["RSBot.Profiles"] = string.Join("|", names);
        WriteConfig(ProfilesFile, values);
    }

    private static void EnsureProfile(string profile)
    {
        // Safe to call repeatedly: it creates the directory, copies a settings file only when none
        // exists, and writes Profiles.rs only when the name is new.
        Directory.CreateDirectory(ProfileDirectory(profile));

        // New profiles start from the shipped template, not from whatever another profile holds.
        var template = Path.Combine(RSBot.Core.ProfilePaths.TemplateDirectory, RSBot.Core.ProfilePaths.SettingsFileName);
        if (!File.Exists(template))
        {
            // Without a shipped template, Default's settings file is the source, if it exists.
            template = ProfileFile(DefaultProfile);
        }

        if (!File.Exists(ProfileFile(profile)) && File.Exists(template))
        {
            File.Copy(template, ProfileFile(profile));
        }

        var values = ReadConfig(ProfilesFile);
        var profiles = values.TryGetValue("RSBot.Profiles", out var value)
            ? value.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList()
            : new List<string> { DefaultProfile };

        if (profiles.Contains(profile, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        profiles.Add(profile);
        values["RSBot.Profiles"] = string.Join("|", profiles);
        WriteConfig(ProfilesFile, values);
    }

    public static List<BotAccount> ReadAccounts(string profile)
    {
        // Reads the profile-level accounts file; unlike FindAccount and ReadCharacterAccounts,
        // read and parse errors are not caught here.
        return ReadAccountsFile(Path.Combine(ProfileDirectory(profile), "autologin.data"));
    }

    private static List<BotAccount> ReadAccountsFile(string file)
    {
        if (!File.Exists(file))
        {
            return new List<BotAccount>();
        }

        var bytes = File.ReadAllBytes(file);
        // An empty file or a null Decode result gives an empty list. Trailing NUL characters are
        // trimmed before the JSON is parsed, and JSON null becomes an empty list.
        var decoded = bytes.Length == 0 ? null : new Blowfish().Decode(bytes);
        return decoded == null
            ? new List<BotAccount>()
            : JsonSerializer.Deserialize<List<BotAccount>>(System.Text.Encoding.UTF8.GetString(decoded).Trim('\0')) ?? new List<BotAccount>();
    }

    /// <summary>
    /// Writes the same format ReadAccountsFile reads: UTF-8 JSON, then Blowfish.Encode. The whole
    /// file is replaced.
    /// </summary>
    private static void WriteAccountsFile(string file, List<BotAccount> accounts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        var bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(accounts));
        File.WriteAllBytes(file, new Blowfish().Encode(bytes));
    }

    public static string CharacterDirectory(string key)
    {
        // The key must not be null; it is trimmed so that padded keys map to the same directory.
        return RSBot.Core.ProfilePaths.CharacterDirectory(key.Trim());
    }

    public static string LoginFile(string key)
    {
        return Path.Combine(CharacterDirectory(key), "login.rs");
    }

    // Accounts of a character live in its own directory; a character without a login file
    // falls back to the profile's accounts file when that exists.
    private static string AccountsFile(string key, string profile)
    {
        var file = Path.Combine(CharacterDirectory(key), "autologin.data");
        var legacy = Path.Combine(ProfileDirectory(profile), "autologin.data");
        return !File.Exists(LoginFile(key)) && File.Exists(legacy) ? legacy : file;
    }

    // Reads an account list given its directory directly.
    public static List<BotAccount> ReadCharacterAccounts(string directory)
    {
        try
        {
            return ReadAccountsFile(Path.Combine(directory, "autologin.data"));
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return new List<BotAccount>();
        }
    }

    /// <summary>
    /// Merges into the existing login file, with incoming keys replacing old ones. The executable
    /// gets "sro_client.exe" only when no value is stored.
    /// </summary>
    public static void SetLoginValues(string key, IReadOnlyDictionary<string, string> settings)
    {
        var values = ReadConfig(LoginFile(key));
        foreach (var setting in settings)
        {
            values[setting.Key] = setting.Value;
        }

        values.TryAdd("RSBot.SilkroadExecutable", "sro_client.exe");
        WriteConfig(LoginFile(key), values);
    }

    public static ProfileSettings ReadProfileSettings(string profile, string characterKey = null)
    {
        // A profile without a settings file reads Default's file. Login-file values then override
        // profile values key by key.
        var values = ReadConfig(ProfileFile(File.Exists(ProfileFile(profile)) ? profile : DefaultProfile));
        if (!string.IsNullOrWhiteSpace(characterKey) && File.Exists(LoginFile(characterKey)))
        {
            foreach (var login in ReadConfig(LoginFile(characterKey)))
            {
                values[login.Key] = login.Value;
            }
        }

        // Missing keys give these defaults. ReconnectOnDisconnect is true when absent or
        // unparsable, other flags are false, indexes are 0 and ClientType is null.
        return new ProfileSettings
        {
            ClientType = Get("RSBot.Game.ClientType"),
            SilkroadDirectory = Get("RSBot.SilkroadDirectory", string.Empty),
            Pk2Key = Get("RSBot.Pk2Key", "169841"),
            InstallId = Get("RSBot.Game.InstallId", string.Empty),
            GatewayName = Get("RSBot.Game.GatewayName", string.Empty),
            Username = Get("RSBot.General.AutoLoginAccountUsername", string.Empty),
            DivisionIndex = GetInt("RSBot.DivisionIndex"),
            GatewayIndex = GetInt("RSBot.GatewayIndex"),
            ReturnOnLogin = GetBool("RSBot.General.UseReturnScroll"),
            ReconnectOnDisconnect = GetBool("RSBot.General.ReconnectOnDisconnect", true),
            HideClient = GetBool("RSBot.General.HideOnStartClient"),
            StartBot = GetBool("RSBot.General.StartBot"),
            BindIp = Get("RSBot.Network.BindIp", ProfileSettings.AnyIp)
        };

        string Get(string key, string fallback = null) => values.TryGetValue(key, out var value) ? value : fallback;
        bool GetBool(string key, bool fallback = false) => bool.TryParse(Get(key), out var value) ? value : fallback;
        int GetInt(string key) => int.TryParse(Get(key), out var value) ? value : 0;
    }

    public static void SaveCharacter(CharacterEntry entry, ProfileSettings settings, string password, string secondaryPassword)
    {
        // EnsureProfile runs first so the profile file and list entry exist before values are
        // merged into them.
        EnsureProfile(entry.Profile);
        var values = ProfileValues(entry, settings);

        var profileFile = ProfileFile(entry.Profile);
        var profileValues = ReadConfig(profileFile);
        // Non-login settings go to the profile file; login settings go to the character's login file.
        foreach (var setting in values.Where(v => !LoginKeys.Contains(v.Key)))
        {
            profileValues[setting.Key] = setting.Value;
        }

        WriteConfig(profileFile, profileValues);
        // The accounts the character reads now, from the profile's legacy file until it has a
        // login file, go with it to its own accounts file, so stored passwords are kept.
        var accounts = ReadAccountsFile(AccountsFile(entry.StorageKey, entry.Profile));
        SetLoginValues(entry.StorageKey, values
            .Where(v => LoginKeys.Contains(v.Key))
            .ToDictionary(v => v.Key, v => v.Value));
        var accountsFile = AccountsFile(entry.StorageKey, entry.Profile);
        if (!File.Exists(accountsFile))
        {
            WriteAccountsFile(accountsFile, accounts);
        }

        // SaveAccount then reads the file just seeded and adds or updates this entry's account.
        SaveAccount(entry, password, secondaryPassword);
    }

    /// <summary>
    /// Builds the full key set for one character. The directory and Pk2Key are set only when
    /// non-blank, so merging keeps any stored value. Automated login is always turned on.
    /// </summary>
    public static Dictionary<string, string> ProfileValues(CharacterEntry entry, ProfileSettings settings)
    {
        var values = settings.OptionValues();
        values["RSBot.Game.ClientType"] = entry.ClientType;
        values["RSBot.Game.InstallId"] = settings.InstallId ?? string.Empty;
        values["RSBot.Game.GatewayName"] = settings.GatewayName ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(settings.SilkroadDirectory))
        {
            values["RSBot.SilkroadDirectory"] = settings.SilkroadDirectory.Trim();
        }

        if (!string.IsNullOrWhiteSpace(settings.Pk2Key))
        {
            values["RSBot.Pk2Key"] = settings.Pk2Key.Trim();
        }

        values["RSBot.DivisionIndex"] = settings.DivisionIndex.ToString();
        values["RSBot.GatewayIndex"] = settings.GatewayIndex.ToString();
        values["RSBot.General.EnableAutomatedLogin"] = "True";
        values["RSBot.General.AutoLoginAccountUsername"] = entry.Username;
        return values;
    }

    public static void SaveAccount(CharacterEntry entry, string password, string secondaryPassword)
    {
        var file = AccountsFile(entry.StorageKey, entry.Profile);
        var accounts = ReadAccountsFile(file);
        // Accounts are matched by exact username. A new username is appended rather than replacing
        // an existing account.
        var account = accounts.FirstOrDefault(a => a.Username == entry.Username);
        if (account == null)
        {
            account = new BotAccount { Username = entry.Username };
            accounts.Add(account);
        }

        // A blank password keeps the stored one. The secondary password is always overwritten,
        // with null stored as empty.
        if (!string.IsNullOrEmpty(password))
        {
            account.Password = password;
        }

        account.SecondaryPassword = secondaryPassword ?? string.Empty;
        account.Servername = entry.Server;
        account.SelectedCharacter = entry.Nick;
        // The nick is added to the account's character list once, creating the list if it is null.
        account.Characters ??= new();
        if (!account.Characters.Contains(entry.Nick))
        {
            account.Characters.Add(entry.Nick);
        }

        WriteAccountsFile(file, accounts);
    }

    public static Dictionary<string, string> LoginValues(CharacterEntry entry, ProfileSettings settings)
    {
        // The same values SaveCharacter writes to the login file, for callers that need them
        // without saving.
        return ProfileValues(entry, settings).Where(v => LoginKeys.Contains(v.Key)).ToDictionary(v => v.Key, v => v.Value);
    }

    // EnsureProfile never clobbers an existing profile's settings file.
    public static void SetValues(string profile, IReadOnlyDictionary<string, string> settings)
    {
        // Merges into the profile settings file; keys not passed in are left as stored.
        EnsureProfile(profile);
        var file = ProfileFile(profile);
        var values = ReadConfig(file);
        foreach (var setting in settings)
        {
            values[setting.Key] = setting.Value;
        }

        WriteConfig(file, values);
    }

    public static BotAccount FindAccount(string profile, string username, string key, string nick = null)
    {
        try
        {
            // Without an explicit nick, the text before the first '@' of the key is used, matching
            // the nick@server form CharacterKey builds.
            nick ??= key?.Split('@')[0];
            var accounts = string.IsNullOrWhiteSpace(key) ? ReadAccounts(profile) : ReadAccountsFile(AccountsFile(key, profile));
            // A username, when given, decides the match; otherwise the account whose selected
            // character or character list holds the nick is returned. Read or parse failures give
            // null.
            return !string.IsNullOrWhiteSpace(username)
                ? accounts.FirstOrDefault(a => a.Username == username)
                : accounts.FirstOrDefault(a => a.SelectedCharacter == nick || (a.Characters?.Contains(nick) ?? false));
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static bool HasPassword(string profile, string username, string key = null)
    {
        try
        {
            // True only for an account with that exact username and a non-empty password. IO and
            // JSON errors give false.
            return (string.IsNullOrWhiteSpace(key) ? ReadAccounts(profile) : ReadAccountsFile(AccountsFile(key, profile))).Any(a => a.Username == username && !string.IsNullOrEmpty(a.Password));
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            return false;
        }
    }
}

public static class ClientTypes
{
    public static readonly IReadOnlyList<KeyValuePair<string, string>> All = RSBot.Core.GameTypeLabels.All;

    public static string Display(string name)
    {
        // FirstOrDefault on the pair list gives a default pair with a null Value when nothing
        // matches, so unknown names are shown as given.
        return All.FirstOrDefault(c => c.Key == name).Value ?? name;
    }
}
