/*
 * Converts between the Manager's characters and the grouped accounts.json backup in both
 * directions. Read parses the file, sends each entry of each group under Accounts through
 * ReadCharacter, and attaches the matching record from the Manager's own section to each
 * character. ApplyCalviVikValues later copies that record onto the character. Write builds both
 * sections from the current configuration and the profile store, in the shape Read expects. Most
 * problems are collected as text in ImportResult.Errors, ImportResult.Ignored or Write's notes, so
 * one bad entry does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace CalviVik.Manager.Services;

// Reads and writes the accounts.json backup: shared by the import and by the export.
public static class PhBotBackup
{
    /// <summary>
    /// Key of the Manager's own section, the one Write emits. Files that only
    /// have OldCalviVikPart are still read, and the current key wins when both exist.
    /// </summary>
    private const string CalviVikPart = "CylaRel";
    private const string OldCalviVikPart = "CalviVik";
    /// <summary>
    /// Top-level keys of an account entry that ReadCharacter uses; any other key is listed in
    /// Ignored. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> UsedFields = new(StringComparer.OrdinalIgnoreCase) { "Character", "Server", "Username", "Password", "Passcode", "Locale", "Options" };
    /// <summary>
    /// Option keys that are read; any other option is listed in Ignored as "Options." plus its key.
    /// </summary>
    private static readonly HashSet<string> UsedOptions = new(StringComparer.OrdinalIgnoreCase) { "Start Client", "Clientless", "Clientless Delay", "Hide", "Hide Client", "Reconnect", "Return on Login", "Start Bot", "Start Trace", "Trace Name", "Bind IP", "Bind IP Address" };
    /// <summary>
    /// Group key Write uses for characters whose group is blank; Read treats it as an ordinary
    /// group name.
    /// </summary>
    private const string UngroupedName = "CylaRel";
    private const string OptStartClient = "Start Client";
    private const string OptClientless = "Clientless";
    private const string OptClientlessDelay = "Clientless Delay";
    private const string OptHide = "Hide";
    private const string OptHideClient = "Hide Client";
    private const string OptReconnect = "Reconnect";
    private const string OptReturnOnLogin = "Return on Login";
    private const string OptStartBot = "Start Bot";
    private const string OptStartTrace = "Start Trace";
    private const string OptTraceName = "Trace Name";
    private const string OptBindIp = "Bind IP";
    private const string OptBindIpAddress = "Bind IP Address";

    /// <summary>
    /// Returns a result with a single error when the text is not JSON or has no Accounts object.
    /// Reading the file itself is not guarded here, so exceptions from File.ReadAllText reach the
    /// caller.
    /// </summary>
    public static ImportResult Read(string file)
    {
        var result = new ImportResult();
        JsonNode root;
        try { root = JsonNode.Parse(File.ReadAllText(file))!; }
        catch (JsonException ex) { result.Errors.Add(ex.Message); return result; }
        // This also covers a file that holds only JSON null, an array or a plain value.
        if ((root as JsonObject)?["Accounts"] is not JsonObject accounts) { result.Errors.Add("\"Accounts\" not found"); return result; }

        // Top-level sections other than the accounts and the Manager's own are not imported.
        foreach (var unknown in root.AsObject().Where(p => p.Key is not ("Accounts" or CalviVikPart or OldCalviVikPart))) result.Ignored.Add("Manager: " + unknown.Key);
        // The Manager's own values per character, by server and name.
        var oasisNode = root[CalviVikPart] ?? root[OldCalviVikPart];
        // Index of the Manager's records keyed by Server|Nick, ignoring case, keeping the first of
        // any duplicates and skipping records without a Nick. A missing Server becomes empty, so a
        // record with Nick "Bob" and no Server gets the key "|Bob", which the fallback lookup
        // below finds. The index is null when the section or its Characters array is absent.
        var bots = (oasisNode?["Characters"] as JsonArray)?.OfType<JsonObject>().Where(c => c["Nick"] != null).GroupBy(c => $"{c["Server"]}|{c["Nick"]}", StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The export is grouped: one object per group, one per character.
        foreach (var groupNode in accounts)
        {
            // Groups and entries that are not objects are skipped without an error.
            if (groupNode.Value is not JsonObject group) continue;
            foreach (var entry in group)
            {
                if (entry.Value is not JsonObject values) continue;
                var label = groupNode.Key + " / " + entry.Key;
                // Only InvalidOperationException and FormatException become per-entry errors; any
                // other exception leaves Read.
                try
                {
                    var character = ReadCharacter(groupNode.Key, entry.Key, values, result);
                    if (character == null) continue;
                    // Duplicates are judged on the trimmed server and nick, ignoring case, so
                    // "Bob" on "Alpha" and "bob" on "ALPHA" collide and only the first is kept.
                    if (!seen.Add(character.Entry.Server + "|" + character.Entry.Nick)) { result.Errors.Add($"{label}: {character.Entry.Nick} is in the backup twice"); continue; }
                    // The exact server match is tried first, then a record saved without a server.
                    if (bots != null && (bots.TryGetValue(character.Entry.Server + "|" + character.Entry.Nick, out var own) || bots.TryGetValue("|" + character.Entry.Nick, out own)))
                        character.CalviVik = own;
                    result.Characters.Add(character);
                }
                catch (Exception ex) when (ex is InvalidOperationException or FormatException) { result.Errors.Add($"{label}: {ex.Message}"); }
            }
        }
        return result;
    }

    // The client type whose display name ends in the given locale; null when none or more than one match.
    private static string? ClientTypeOf(string locale)
    {
        if (string.IsNullOrWhiteSpace(locale)) return null;
        // Each display name is split at its first " - ", and the rest is compared with the locale,
        // both trimmed and ignoring case: "Name - Global" matches the locale " global ". The
        // separator may not start the name.
        var matches = ClientTypes.All.Where(c =>
        {
            var i = c.Value.IndexOf(" - ", StringComparison.Ordinal);
            return i > 0 && string.Equals(c.Value[(i + 3)..].Trim(), locale.Trim(), StringComparison.OrdinalIgnoreCase);
        }).ToList();
        // A locale shared by two client types counts as unsupported instead of one being picked.
        return matches.Count == 1 ? matches[0].Key : null;
    }

    /// <summary>
    /// Inverse of ClientTypeOf: the text after the first " - " of the display name, or empty when
    /// there is none, which Write reports in its notes.
    /// </summary>
    private static string LocaleOf(string clientType)
    {
        var display = ClientTypes.Display(clientType);
        var i = display.IndexOf(" - ", StringComparison.Ordinal);
        return i > 0 ? display[(i + 3)..].Trim() : string.Empty;
    }

    /// <summary>
    /// Returns null after adding an error when a check fails. Unknown top-level fields are recorded
    /// before any check, and unknown options only once the checks pass.
    /// </summary>
    private static ImportedCharacter? ReadCharacter(string group, string label, JsonObject values, ImportResult result)
    {
        foreach (var unknown in values.Where(f => !UsedFields.Contains(f.Key))) result.Ignored.Add(unknown.Key);

        var name = Text(values, "Character");
        var login = Text(values, "Username");
        var server = Text(values, "Server");
        var password = Text(values, "Password");
        var locale = Text(values, "Locale");
        // Character, Username and Server are required, and all the missing ones are reported in
        // one message, such as "G / A: Username, Server missing".
        var missing = new[] { ("Character", name), ("Username", login), ("Server", server) }.Where(v => string.IsNullOrWhiteSpace(v.Item2)).Select(v => v.Item1).ToArray();
        if (missing.Length > 0) { result.Errors.Add($"{group} / {label}: {string.Join(", ", missing)} missing"); return null; }
        // The | is also the separator in the Server|Nick keys that Read builds.
        if (new[] { name, login, server }.Any(t => t.IndexOfAny(['{', '}', '|']) >= 0)) { result.Errors.Add($"{group} / {label}: invalid characters {{ }} |"); return null; }
        var clientType = ClientTypeOf(locale);
        if (clientType == null) { result.Errors.Add($"{group} / {label}: locale \"{locale}\" is not supported"); return null; }

        // Without an Options object every flag reads as false, so the character launches
        // clientless with delay 0 and no bind address.
        var options = values["Options"] as JsonObject ?? new JsonObject();
        foreach (var unknown in options.Where(o => !UsedOptions.Contains(o.Key))) result.Ignored.Add("Options." + unknown.Key);
        // The address is taken only when the Bind IP flag is true; text that is not a valid IP
        // falls back to AnyIp below.
        var bindIp = Flag(options, OptBindIp) ? Text(options, OptBindIpAddress) : string.Empty;

        // A negative clientless delay is clamped to 0.
        var entry = new Models.CharacterEntry
        {
            Nick = name.Trim(), Username = login.Trim(), Server = server.Trim(), Group = group.Trim(),
            ClientType = clientType, LaunchMode = Flag(options, OptStartClient) ? Models.LaunchMode.Client : Models.LaunchMode.Clientless,
            GoClientless = Flag(options, OptClientless), GoClientlessDelay = Math.Max(0, Number(options, OptClientlessDelay)),
            HideBot = Flag(options, OptHide),
            TraceOnLogin = Flag(options, OptStartTrace), TraceTarget = Text(options, OptTraceName).Trim()
        };
        // Tracing without a target name is switched off.
        if (entry.TraceOnLogin && entry.TraceTarget.Length == 0) entry.TraceOnLogin = false;
        // Password and Passcode are kept untrimmed, while Game holds the trimmed locale text.
        return new ImportedCharacter
        {
            Group = entry.Group, Label = label, Entry = entry, Password = password,
            SecondaryPassword = Text(values, "Passcode"), Game = locale.Trim(),
            Settings = new ProfileSettings
            {
                ClientType = clientType, Username = entry.Username, ReturnOnLogin = Flag(options, OptReturnOnLogin),
                ReconnectOnDisconnect = Flag(options, OptReconnect), HideClient = Flag(options, OptHideClient), StartBot = Flag(options, OptStartBot),
                BindIp = System.Net.IPAddress.TryParse(bindIp.Trim(), out _) ? bindIp.Trim() : ProfileSettings.AnyIp
            }
        };
    }

    /// <summary>
    /// A JSON string is returned as it is, with null becoming empty. Numbers, booleans, objects and
    /// arrays fall back to their ToString text, so 5 gives "5". A missing key gives empty.
    /// </summary>
    private static string Text(JsonObject values, string key) => values[key] is JsonValue v && v.TryGetValue(out string? s) ? s ?? string.Empty : values[key]?.ToString() ?? string.Empty;
    /// <summary>
    /// Only a JSON true counts; the string "true", the number 1 or a missing key all give false.
    /// </summary>
    private static bool Flag(JsonObject values, string key) => values[key] is JsonValue v && v.TryGetValue(out bool b) && b;
    /// <summary>
    /// Only a JSON number that fits an int counts; 2.5, "3" or a missing key give 0.
    /// </summary>
    private static int Number(JsonObject values, string key) => values[key] is JsonValue v && v.TryGetValue(out int n) ? n : 0;

    // A name that is already used in its group gets a number, so every character keeps its own section.
    public static string Write(Models.ManagerConfig config, bool withPasswords, out List<string> notes)
    {
        // Returns indented JSON text. The notes name characters whose client type has no locale;
        // those are still written, with an empty Locale.
        notes = [];
        var byGroup = new JsonObject();
        var legacy = new JsonArray();
        // Sorting by group, then by nick ignoring case, decides which of several same-named
        // characters keeps the bare name.
        foreach (var c in config.Characters.OrderBy(x => x.Group).ThenBy(x => x.Nick, StringComparer.OrdinalIgnoreCase))
        {
            // Bind address, flags, directory and secrets come from the profile store rather than
            // from the configuration.
            var settings = BotProfileStore.ReadProfileSettings(c.Profile, c.StorageKey);
            var account = BotProfileStore.FindAccount(c.Profile, c.Username, c.StorageKey, c.Nick);
            var locale = LocaleOf(c.ClientType);
            if (locale.Length == 0) notes.Add($"{c.Nick}: client type {c.ClientType} has no phBot locale");
            // AnyIp is written as Bind IP false with an empty address, which Read turns back into
            // AnyIp.
            var options = new JsonObject
            {
                [OptBindIp] = settings.BindIp != ProfileSettings.AnyIp && !string.IsNullOrWhiteSpace(settings.BindIp),
                [OptBindIpAddress] = settings.BindIp == ProfileSettings.AnyIp ? string.Empty : settings.BindIp,
                [OptClientless] = c.GoClientless,
                [OptClientlessDelay] = c.GoClientlessDelay,
                [OptHide] = c.HideBot,
                [OptHideClient] = settings.HideClient,
                [OptReconnect] = settings.ReconnectOnDisconnect,
                [OptReturnOnLogin] = settings.ReturnOnLogin,
                [OptStartBot] = settings.StartBot,
                [OptStartClient] = c.LaunchMode == Models.LaunchMode.Client,
                [OptStartTrace] = c.TraceOnLogin,
                [OptTraceName] = c.TraceTarget ?? string.Empty
            };
            // Without withPasswords both secrets are written as empty strings; with it, a
            // character that has no stored account also gets empty strings.
            var entry = new JsonObject
            {
                ["Character"] = c.Nick,
                ["Locale"] = locale,
                ["Options"] = options,
                ["Passcode"] = withPasswords ? account?.SecondaryPassword ?? string.Empty : string.Empty,
                ["Password"] = withPasswords ? account?.Password ?? string.Empty : string.Empty,
                ["Server"] = c.Server,
                ["Username"] = c.Username
            };
            var groupName = string.IsNullOrWhiteSpace(c.Group) ? UngroupedName : c.Group;
            if (byGroup[groupName] is not JsonObject group) byGroup[groupName] = group = new JsonObject();
            // Further characters named Bob in one group are stored as "Bob (2)", "Bob (3)" and so
            // on; Read takes the nick from the Character field, not from this label.
            var label = c.Nick; var n = 2; while (group.ContainsKey(label)) { label = $"{c.Nick} ({n})"; n++; }
            group[label] = entry;
            // The Manager's own values per character, read back by ApplyCalviVikValues.
            legacy.Add(new JsonObject
            {
                ["Nick"] = c.Nick,
                ["Server"] = c.Server,
                ["Key"] = c.StorageKey,
                ["ClientType"] = c.ClientType,
                ["Profile"] = c.Profile,
                ["Profiles"] = new JsonArray(c.AllProfiles().Select(p => (JsonNode)p).ToArray()),
                ["LaunchMode"] = c.LaunchMode.ToString(),
                ["LimitRestarts"] = c.LimitRestarts,
                ["Proxy"] = c.Proxy ?? string.Empty,
                ["SilkroadDirectory"] = settings.SilkroadDirectory ?? string.Empty,
                ["Pk2Key"] = settings.Pk2Key ?? string.Empty,
                ["DivisionIndex"] = settings.DivisionIndex,
                ["GatewayIndex"] = settings.GatewayIndex
            });
        }
        // Written under CalviVikPart, so that Read finds this section.
        var root = new JsonObject
        {
            ["Accounts"] = byGroup,
            [CalviVikPart] = new JsonObject { ["Version"] = 1, ["Groups"] = new JsonArray(config.Groups.Select(g => (JsonNode)g).ToArray()), ["Characters"] = legacy }
        };
        // The relaxed encoder writes non-ASCII characters in nicks and paths as they are, instead
        // of as escape sequences.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    // Applies the Manager's own values stored with a character in the backup; profiles
    // are only taken when they are valid and belong to that character.
    public static void ApplyCalviVikValues(ImportedCharacter character)
    {
        // Null when Read found no matching record, in which case nothing changes.
        var extra = character.CalviVik;
        if (extra == null) return;
        // S yields the string value, or null when the key is absent or is not a JSON string.
        string? S(string key) => extra[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
        var clientType = S("ClientType");
        // Only a client type known to ClientTypes replaces the one derived from the locale, and
        // Entry and Settings are kept equal.
        if (clientType is { Length: > 0 } && ClientTypes.All.Any(c => c.Key == clientType))
            character.Entry.ClientType = character.Settings.ClientType = clientType;
        var profile = S("Profile");
        if (profile is { Length: > 0 } && Valid(profile))
            character.Entry.Profile = profile;
        if (extra["Profiles"] is JsonArray profiles)
        {
            var list = profiles.Select(p => p?.ToString()).Where(Valid).ToList();
            // The list replaces the current one only when at least one valid profile remains.
            if (list.Count > 0) character.Entry.Profiles = list!;
        }
        // A missing LaunchMode gives null and leaves the mode unchanged; Enum.TryParse also
        // accepts numeric text.
        if (Enum.TryParse<Models.LaunchMode>(S("LaunchMode"), out var mode)) character.Entry.LaunchMode = mode;
        if (extra["LimitRestarts"] is JsonValue l && l.TryGetValue(out bool limit)) character.Entry.LimitRestarts = limit;
        // Any string, even an empty one, replaces the proxy, so an exported empty proxy clears it.
        if (S("Proxy") is { } proxy) character.Entry.Proxy = proxy;
        // Empty directory and Pk2Key values are skipped, so they never clear existing settings.
        if (S("SilkroadDirectory") is { Length: > 0 } dir) character.Settings.SilkroadDirectory = dir;
        if (S("Pk2Key") is { Length: > 0 } pk2) character.Settings.Pk2Key = pk2;
        if (extra["DivisionIndex"] is JsonValue d && d.TryGetValue(out int div)) character.Settings.DivisionIndex = div;
        if (extra["GatewayIndex"] is JsonValue g && g.TryGetValue(out int gw)) character.Settings.GatewayIndex = gw;

        // A profile counts only when it is non-blank, passes BotProfileStore.IsValidProfile, and
        // starts, ignoring case, with the prefix for this character's StorageKey. This keeps a
        // record from attaching another character's profiles.
        bool Valid(string? p) => !string.IsNullOrWhiteSpace(p) && BotProfileStore.IsValidProfile(p)
                                 && p.StartsWith(RSBot.Core.ProfilePaths.Prefix(character.Entry.StorageKey), StringComparison.OrdinalIgnoreCase);
    }

}
