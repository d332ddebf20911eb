using System.Collections.Generic;
using System.IO;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using RSBot.Core;

namespace CalviVik.Manager.Services;

/// <summary>
/// Which characters sit on which game install, and keeping the two in step.
///
/// A character carries an <see cref="CharacterEntry.InstallId"/>. Characters
/// saved without one are left alone by <see cref="Apply"/> and
/// <see cref="LaunchProblem"/>, and get linked by <see cref="Migrate"/>.
/// </summary>
public static class GameFolders
{
    private const string InstallKey = "RSBot.Game.InstallId";

    /// <summary>Point a launch at the character's own install.</summary>
    public static void Apply(ManagerConfig config, CharacterEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.InstallId)) return;   // legacy row
        // Without a login file, there is nothing to point at an install.
        if (!File.Exists(BotProfileStore.LoginFile(entry.StorageKey))) return;

        var current = BotProfileStore.ReadProfileSettings(entry.Profile, entry.StorageKey).InstallId;
        // The comparison ignores case, so an id that differs only in case does not cause a
        // rewrite.
        if (!string.Equals(current, entry.InstallId, StringComparison.OrdinalIgnoreCase))
            BotProfileStore.SetLoginValues(entry.StorageKey, new Dictionary<string, string>
            {
                [InstallKey] = entry.InstallId,
            });
    }

    /// <summary>Why a launch cannot run, or null.</summary>
    public static string? LaunchProblem(CharacterEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.InstallId)) return null;   // legacy row
        try
        {
            var install = GameInstallations.Find(entry.InstallId);
            if (install == null)
                return Loc.Format("InstallMissing", entry.Nick);
            var problem = GameInstallations.Check(install);
            return problem == null
                ? null
                : Loc.Format("InstallInvalid", entry.Nick, problem);
        }
        // An unreadable Games.json gives a message instead of a crash.
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return Loc.Format("InstallFileError", ex.Message);
        }
    }

    /// <summary>Links every character without an InstallId to an install.
    /// 
    /// A character whose profile already names an install adopts it. Others
    /// get an install matching their game type and folder, created if none
    /// exists yet. Manager.json and Games.json are backed up before Games.json
    /// is written, and only when at least one character can be linked.
    /// 
    /// Returns the report lines, or null when there was nothing to do.</summary>
    public static List<string>? Migrate(ManagerConfig config)
    {
        var report = new List<string>();
        var pending = new List<(CharacterEntry entry, GameInstallation wanted)>();

        foreach (var entry in config.Characters.Where(c => string.IsNullOrWhiteSpace(c.InstallId)))
        {
            ProfileSettings settings;
            try { settings = BotProfileStore.ReadProfileSettings(entry.Profile, entry.StorageKey); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { report.Add($"{entry.Nick}: {ex.Message}"); continue; }

            // An adopted id changes the entry in memory but is not counted in linked. When
            // adoptions are the only change, Migrate returns null.
            if (!string.IsNullOrWhiteSpace(settings.InstallId))
            {
                // Already migrated on a previous start-up — just adopt it.
                entry.InstallId = settings.InstallId;
                continue;
            }

            var type = string.IsNullOrWhiteSpace(entry.ClientType)
                ? settings.ClientType ?? string.Empty
                : entry.ClientType;
            // The folder recorded in Manager.json wins over the profile's directory. It is empty
            // when neither gives one.
            var folder = config.GameFolderOf(entry) ?? settings.SilkroadDirectory?.Trim() ?? string.Empty;

            // A folder qualifies only if it exists and holds media.pk2.
            if (folder.Length == 0 || !Directory.Exists(folder) || !File.Exists(Path.Combine(folder, "media.pk2")))
            {
                report.Add(Loc.Format("MigrateNoFolder", entry.Nick, folder.Length == 0 ? "—" : folder));
                continue;
            }

            if (!GameTypeLabels.All.Any(t => string.Equals(t.Key, type, StringComparison.OrdinalIgnoreCase)))
            {
                report.Add(Loc.Format("MigrateNoType", entry.Nick, type.Length == 0 ? "—" : type));
                continue;
            }

            pending.Add((entry, new GameInstallation
            {
                ClientType = GameTypeLabels.All.First(t => string.Equals(t.Key, type, StringComparison.OrdinalIgnoreCase)).Key,
                Folder = folder,
                Pk2Key = string.IsNullOrWhiteSpace(settings.Pk2Key) ? "169841" : settings.Pk2Key,
            }));
        }

        var linked = new List<(CharacterEntry entry, string id)>();
        if (pending.Count > 0)
            try
            {
                // The backup runs before Games.json is written. If the backup fails, the catch
                // below handles it, and nothing is linked.
                BackupManagerConfig();
                GameInstallations.Update(doc =>
                {
                    foreach (var (entry, wanted) in pending)
                    {
                        // A matching install is reused, including one added earlier in this loop,
                        // so characters in the same folder share one id.
                        var install = doc.Installations.FirstOrDefault(i => GameInstallations.IsSameInstallation(i, wanted));
                        if (install == null)
                        {
                            // Pick a name no other install uses yet.
                            var baseName = GameTypeLabels.Display(wanted.ClientType);
                            var title = baseName;
                            var n = 2;
                            // If the display name and "name (2)" are both taken, the new install
                            // becomes "name (3)".
                            while (doc.Installations.Any(i => string.Equals(i.Name, title, StringComparison.OrdinalIgnoreCase)))
                                title = $"{baseName} ({n++})";
                            wanted.Name = title;
                            doc.Installations.Add(install = wanted);
                        }
                        linked.Add((entry, install.Id));
                    }
                });
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                report.Add(Loc.Format("InstallFileError", ex.Message));
                // Emptying the list leaves every pending character without an InstallId, so the
                // next call tries them again.
                linked.Clear();
            }

        foreach (var (entry, id) in linked)
        {
            entry.InstallId = id;
            try
            {
                if (File.Exists(BotProfileStore.LoginFile(entry.StorageKey)))
                    BotProfileStore.SetLoginValues(entry.StorageKey, new Dictionary<string, string>
                    {
                        [InstallKey] = id,
                    });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The character keeps its link in Manager.json.
            }
        }

        if (linked.Count > 0)
            report.Insert(0, Loc.Format("MigrateLinked", linked.Count, linked.Select(l => l.id).Distinct().Count()));

        // Null only when nothing was linked and nothing was reported.
        return linked.Count > 0 || report.Count > 0 ? report : null;
    }

    /// <summary>Copies Manager.json and Games.json into a dated folder under Backups.</summary>
    private static void BackupManagerConfig()
    {
        // Without Manager.json, no backup is made at all, and Games.json is not copied either.
        if (!File.Exists(ConfigStore.FilePath)) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "Backups",
            DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_oyun-kayitlari");
        Directory.CreateDirectory(dir);
        File.Copy(ConfigStore.FilePath, Path.Combine(dir, "Manager.json"), overwrite: true);
        if (File.Exists(GameInstallations.FilePath))
            File.Copy(GameInstallations.FilePath, Path.Combine(dir, "Games.json"), overwrite: true);
    }

    /// <summary>Every saved install. An unreadable Games.json gives an empty list.</summary>
    public static List<GameInstallation> All()
    {
        try { return GameInstallations.All(); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        { return new List<GameInstallation>(); }
    }

    public static bool SameFolder(string a, string b) => GameInstallations.SameFolder(a, b);
}
