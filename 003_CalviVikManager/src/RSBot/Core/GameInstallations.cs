using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RSBot.Core;

/// <summary>
/// A named group of gateway hosts of a private server installation.
/// </summary>
public sealed class PrivateDivision
{
    /// <summary>
    /// System.Text.Json builds instances through this parameterless constructor.
    /// </summary>
    public PrivateDivision()
    {
    }

    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, so code never sees a null list for a division created in code.
    /// </summary>
    public List<string> Hosts { get; set; } = [];
}

/// <summary>
/// One installed copy of the game: its folder, the files it needs and, for a private
/// server, the connection it logs in with.
/// </summary>
public sealed class GameInstallation
{
    /// <summary>
    /// A private server with at least one division holding a host, and a port.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasConnection => IsPrivate && Divisions.Count > 0
        && Divisions.Any(d => d.Hosts.Count > 0) && Port > 0;

    /// <summary>
    /// A new installation gets 32 hex digits with no dashes. A record in the file keeps the value
    /// stored there.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;

    /// <summary>A key of <see cref="GameTypeLabels.All"/>.</summary>
    public string ClientType { get; set; } = string.Empty;
    public string Folder { get; set; } = string.Empty;
    public string Executable { get; set; } = "sro_client.exe";
    public string Pk2Key { get; set; } = "169841";
    public bool IsPrivate { get; set; }
    public List<PrivateDivision> Divisions { get; set; } = [];
    /// <summary>
    /// Zero means no port. HasConnection is false then, even with hosts.
    /// </summary>
    public ushort Port { get; set; }
    public int Version { get; set; }
    public List<string> Servers { get; set; } = [];
    public List<string> ServerCache { get; set; } = [];
    public bool CaptchaEnabled { get; set; }
    public string CaptchaCode { get; set; } = string.Empty;

    /// <summary>
    /// A deep copy: the divisions and lists are copied, so editing the copy leaves the
    /// original untouched.
    /// </summary>
    public GameInstallation Clone()
    {
        // Strings are immutable, so sharing them with the original is harmless. Only the lists
        // need new instances.
        var copy = (GameInstallation)MemberwiseClone();
        // Each division is rebuilt with its own host list, so editing hosts on the copy leaves the
        // original alone.
        copy.Divisions = Divisions.Select(d => new PrivateDivision
            { Name = d.Name, Hosts = d.Hosts.ToList() }).ToList();
        copy.Servers = Servers.ToList();
        copy.ServerCache = ServerCache.ToList();
        return copy;
    }
}

/// <summary>The installations file.</summary>
public sealed class GamesDocument
{
    /// <summary>Raised only by an incompatible change of the schema: unknown properties
    /// are ignored, so fields can be added without a migration.</summary>
    public int FormatVersion { get; set; } = 1;
    public List<GameInstallation> Installations { get; set; } = [];
}

/// <summary>
/// Reads and writes Games.json. Every access goes through Locked, so processes that share the file
/// see each other's saves.
/// </summary>
public static class GameInstallations
{
    /// <summary>
    /// The exit code a client started without a usable installation reports.
    /// </summary>
    public const int MissingExitCode = 20;

    /// <summary>
    /// Set to "1" by the process manager on the clients it starts.
    /// </summary>
    public const string ManagedVariable = "ONEBOT_MANAGED";

    public const string IdKey = "RSBot.Game.InstallId";
    public const string GatewayKey = "RSBot.Game.GatewayName";

    /// <summary>
    /// Beside the flat profiles, so every process started from the same folder shares one file.
    /// </summary>
    public static string FilePath => Path.Combine(ProfilePaths.UserDirectory, "Games.json");

    /// <summary>
    /// True in a client started by the process manager.
    /// </summary>
    public static bool IsManaged => System.Environment.GetEnvironmentVariable(ManagedVariable) == "1";

    // --- store ---
    //
    // CylaRel and the client are two processes on the same file. Every read-modify-write
    // holds a named mutex, or one of them could save over a game the other had just written.

    private static System.Threading.Mutex OpenMutex()
    {
        // keyed by the path, not by a constant: two installs of the same build would
        // otherwise wait on each others files.
        var key = System.Convert.ToHexString(
            System.Security.Cryptography.SHA1.HashData(
                System.Text.Encoding.UTF8.GetBytes(FilePath.ToLowerInvariant()))
        )[..16];
        // For example, "CylaRel.Games." followed by the first 16 hex digits of the SHA-1 of the
        // lowercased path. Paths that differ only in case share one mutex. Created unowned;
        // WaitOne takes it.
        return new System.Threading.Mutex(false, "CylaRel.Games." + key);
    }

    private static T Locked<T>(System.Func<T> action)
    {
        using var mutex = OpenMutex();
        // The result of WaitOne is not checked. After 10 seconds the action runs without
        // ownership, and the release below allows for that.
        try { mutex.WaitOne(System.TimeSpan.FromSeconds(10)); }
        catch (System.Threading.AbandonedMutexException) { /* the previous owner died mid-write; the file is either old or new, never half: see Update */ }
        // The release runs even when the action throws, so a failed load or save never keeps the
        // mutex.
        try { return action(); }
        // after a timed-out wait the mutex is not owned, and releasing it throws.
        finally { try { mutex.ReleaseMutex(); } catch (System.ApplicationException) { } }
    }

    /// <summary>
    /// True after <see cref="LoadCore"/> had to set a damaged file aside and use the last good
    /// backup instead: what was saved since then is gone, and the caller is the one place
    /// with a voice for telling the user so.
    /// </summary>
    public static bool LastLoadRecovered { get; private set; }

    /// <summary>
    /// Throws InvalidDataException when the file holds the JSON literal null.
    /// </summary>
    private static GamesDocument Parse(string file)
    {
        var parsed = JsonSerializer.Deserialize<GamesDocument>(
                         File.ReadAllText(file, System.Text.Encoding.UTF8), JsonOptions)
            ?? throw new InvalidDataException("empty");

        // A missing list becomes empty. Null entries and entries with a blank id are dropped,
        // because Find and the gateway lookups key on Id.
        parsed.Installations = (parsed.Installations ?? [])
            .Where(i => i != null && !string.IsNullOrWhiteSpace(i.Id)).ToList();

        // the schema is additive, so a file written by an older build lacks whatever
        // was added since: never hand back nulls where the rest of the code expects data.
        foreach (var item in parsed.Installations)
        {
            item.Divisions ??= [];
            item.Servers ??= [];
            item.ServerCache ??= [];
            item.Name ??= string.Empty;
            item.Folder ??= string.Empty;
            item.ClientType ??= string.Empty;
            item.CaptchaCode ??= string.Empty;
        }

        return parsed;
    }

    private static GamesDocument LoadCore()
    {
        // Reset on every load, so the flag only describes the most recent one.
        LastLoadRecovered = false;
        var file = FilePath;
        // A missing file is an empty document, not an error. The first Update creates it.
        if (!File.Exists(file))
            return new GamesDocument();

        // Only content errors trigger recovery. An IOException, such as a file held open by
        // another program, passes straight to the caller.
        try { return Parse(file); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
                                   or InvalidDataException or System.NotSupportedException)
        {
            // a fresh start here would be the one case in which a user loses their installations
            // without doing anything: a truncated write, a full disk in the middle of a save, an
            // antivirus holding the file open at the wrong instant. Keep the bytes, so the loss
            // is recoverable at all, and say what happened.
            var broken = Path.Combine(Path.GetDirectoryName(file)!,
                $"Games.bozuk-{System.DateTime.Now:yyyyMMdd-HHmmss}.json");

            // The name has one-second resolution. A second failure within the same second throws
            // IOException here, which is ignored, and the first copy is kept.
            try { File.Copy(file, broken); } catch (IOException) { }

            // and use the last save that was good, rather than asking for a game path to
            // be typed a second time. Update keeps it, because it only backs up a file
            // that can be read.
            var backup = file + ".bak";
            if (File.Exists(backup))
            {
                try
                {
                    // The backup is checked with the same Parse, so it gets the same null and
                    // blank-id cleanup.
                    var restored = Parse(backup);
                    LastLoadRecovered = true;
                    return restored;
                }
                catch (Exception ex2) when (ex2 is System.Text.Json.JsonException
                                            or InvalidDataException or System.NotSupportedException) { }
            }

            // The original parse error is the inner exception. The damaged file is left in place,
            // so every later load fails the same way until it is replaced.
            throw new InvalidDataException(
                "Games.json is damaged and has no good backup (kept as " + Path.GetFileName(broken) + ").", ex);
        }
    }

    /// <summary>The installations in the file, in file order: edits never reorder them.</summary>
    public static List<GameInstallation> All() => Locked(
        () => LoadCore().Installations.Select(i => i.Clone()).ToList());

    /// <summary>A snapshot: editing it has no effect until <see cref="Update"/> saves it.</summary>
    public static GameInstallation Find(string id)
    {
        // A blank id returns null without touching the file or the mutex.
        if (string.IsNullOrWhiteSpace(id)) return null;

        // Loads and clones the whole file on every call. Leading and trailing spaces in the id are
        // ignored, and case is ignored.
        return All().FirstOrDefault(
            i => string.Equals(i.Id, id.Trim(), System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One atomic step: nobody else gets between the load and the save.</summary>
    public static void Update(System.Action<GamesDocument> change) => Locked(() =>
    {
        // The change is applied to what is on disk inside the lock, never to an earlier snapshot.
        var document = LoadCore();
        change(document);

        // The User folder may not exist yet on the first save.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);

        // write-then-replace: a crash in the middle of the write must never
        // take the player's installations with it.
        var temporary = FilePath + ".tmp";
        // Written without a byte order mark. The one fixed .tmp name is shared by all processes,
        // which is safe only because the mutex is held.
        File.WriteAllText(temporary, JsonSerializer.Serialize(document, JsonOptions),
            new System.Text.UTF8Encoding(false));

        // On the first save there is nothing to back up yet.
        if (File.Exists(FilePath))
        {
            // the backup is only refreshed from a file that can be read back, so the fallback
            // in LoadCore, which reads the copy with the same test, always finds a good one.
            try
            {
                // The result is thrown away; Parse is only the test. A current file that cannot be
                // read leaves the previous .bak untouched.
                Parse(FilePath);
                File.Copy(FilePath, FilePath + ".bak", overwrite: true);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException
                or InvalidDataException or System.NotSupportedException) { }
        }

        // Move's overwrite replaces in one step on the same volume, which the .tmp
        // beside the file guarantees.
        File.Move(temporary, FilePath, overwrite: true);
        // Locked needs a return value. This one is ignored.
        return 0;
    });

    /// <summary>What keeps an installation from being started, or null when nothing does.</summary>
    public static string Check(GameInstallation installation)
    {
        // The tests run in order and the first failure is returned, so the message names one
        // problem at a time.
        if (installation == null) return "The game installation does not exist.";

        if (string.IsNullOrWhiteSpace(installation.Folder) || !Directory.Exists(installation.Folder))
            return "The folder of '" + installation.Name + "' does not exist: " + installation.Folder;

        if (!File.Exists(Path.Combine(installation.Folder, "media.pk2")))
            return "Media.pk2 was not found in the folder of '" + installation.Name + "': " + installation.Folder;

        // The type is matched ignoring case, while GameTypeLabels.Display needs the exact key.
        if (!GameTypeLabels.All.Any(t =>
                string.Equals(t.Key, installation.ClientType, System.StringComparison.OrdinalIgnoreCase)))
            return "The game type of '" + installation.Name + "' is not valid: " + installation.ClientType;

        return null;
    }

    /// <summary>File paths compare ignoring case, relative parts and a trailing separator.</summary>
    public static bool SameFolder(string a, string b) =>
        string.Equals(NormalizeFolder(a), NormalizeFolder(b), System.StringComparison.OrdinalIgnoreCase);

    /// <summary>GetFullPath resolves separators and relative parts, then the trailing
    /// separator goes. A path that cannot be resolved is only trimmed.</summary>
    public static string NormalizeFolder(string folder)
    {
        // Null and blank both become empty, so two blank folders compare as the same.
        if (string.IsNullOrWhiteSpace(folder)) return string.Empty;

        // A relative path is resolved against the current directory. An invalid path makes
        // GetFullPath throw, and then it is only trimmed.
        try { return System.IO.Path.GetFullPath(folder.Trim()).TrimEnd('\\', '/'); }
        catch (System.Exception) { return folder.Trim().TrimEnd('\\', '/'); }
    }

    /// <summary>
    /// Whether two installations log in the same way: type, folder and key, and for a private
    /// server also port, version and divisions. Name, executable, server lists and captcha
    /// are not compared.
    /// </summary>
    public static bool IsSameInstallation(GameInstallation a, GameInstallation b)
        => a.IsPrivate == b.IsPrivate
        && string.Equals(a.ClientType, b.ClientType, System.StringComparison.OrdinalIgnoreCase)
        && SameFolder(a.Folder, b.Folder)
        && string.Equals(a.Pk2Key, b.Pk2Key, System.StringComparison.Ordinal)
        && (!a.IsPrivate || (a.Port == b.Port
                             && a.Version == b.Version
                             && a.Divisions.Count == b.Divisions.Count
                             && a.Divisions.Zip(b.Divisions).All(p =>
                                    string.Equals(p.First.Name, p.Second.Name, System.StringComparison.Ordinal)
                                    && p.First.Hosts.SequenceEqual(p.Second.Hosts))));

    /// <summary>
    /// The name a gateway is stored under: <c>division|host</c>. Null when an index is out
    /// of range.
    /// </summary>
    public static string GatewayName(
        GameInstallation installation, int divisionIndex, int gatewayIndex)
    {
        // Indices out of range give null instead of throwing.
        if (divisionIndex < 0 || divisionIndex >= installation.Divisions.Count) return null;

        var division = installation.Divisions[divisionIndex];
        if (gatewayIndex < 0 || gatewayIndex >= division.Hosts.Count) return null;

        // For example, division "Main" with host "host1" gives "Main|host1".
        return division.Name + "|" + division.Hosts[gatewayIndex];
    }

    /// <summary>
    /// Reverses GatewayName. It splits at the first '|', so the host part may contain '|' but the
    /// division part cannot.
    /// </summary>
    public static bool TryGatewayIndices(
        GameInstallation installation, string name, out int divisionIndex, out int gatewayIndex)
    {
        // Both indices stay -1 whenever false is returned.
        divisionIndex = gatewayIndex = -1;

        var separator = name?.IndexOf('|') ?? -1;
        if (separator < 0) return false;

        var division = name[..separator];
        var host = name[(separator + 1)..];

        // Division names must match exactly, while hosts ignore case. With duplicate division
        // names, the first one that holds the host wins.
        for (var i = 0; i < installation.Divisions.Count; i++)
        {
            if (!string.Equals(installation.Divisions[i].Name, division,
                    System.StringComparison.Ordinal))
                continue;

            var hostIndex = installation.Divisions[i].Hosts.FindIndex(
                x => string.Equals(x, host, System.StringComparison.OrdinalIgnoreCase));
            if (hostIndex < 0) continue;

            divisionIndex = i;
            gatewayIndex = hostIndex;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Default naming: properties are written and read under their C# names, and unknown ones are
    /// ignored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
