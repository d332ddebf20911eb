using System.Diagnostics;
using System.IO;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;

namespace CalviVik.Manager.Services;

/// <summary>
/// One-time move from character folders named by nick alone to one folder per character keyed by
/// nick and server, renaming the character's bot profiles with it. Runs only while there is something
/// to migrate, does nothing while bots are running, and copies the user folder (without its logs)
/// first. Never deletes - a folder whose server was not found stays where it is.
/// </summary>
public static class StorageMigration
{
    /// <summary>Runs the migration and returns a line per thing that happened (or was not possible).</summary>
    public static List<string>? Run(ManagerConfig config)
    {
        var userDir = ConfigStore.UserDirectory;
        var charactersDir = Path.Combine(userDir, "Characters");
        var inConfig = config.Characters.Where(c => string.IsNullOrWhiteSpace(c.Key) && !string.IsNullOrWhiteSpace(c.Nick)).ToList();
        var inFolders = Directory.Exists(charactersDir)
            ? Directory.GetDirectories(charactersDir).Select(Path.GetFileName).Where(n => !n!.Contains('@')).ToList()
            : new List<string>();
        // Null means there was nothing to migrate, unlike a list of notes.
        if (inConfig.Count == 0 && inFolders.Count == 0) return null;

        var notes = new List<string>();
        var running = Process.GetProcessesByName("OneBot").Length + Process.GetProcessesByName("VaroshBot").Length + Process.GetProcessesByName("CalviVik").Length;
        if (running > 0)
        {
            notes.Add(Loc.Get("MigBotsOpen"));
            return notes;
        }

        var backup = Path.Combine(AppContext.BaseDirectory, "Backups", $"User-{DateTime.Now:yyyyMMdd-HHmmss}");
        try
        {
            // Only the top-level Logs folder is skipped; deeper folders named Logs are copied.
            CopyDirectory(userDir, backup, name => name.Equals("Logs", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            notes.Add(Loc.Format("MigBackupFailed", ex.Message));
            return notes;
        }
        notes.Add(Loc.Format("MigBackup", backup));

        var profiles = BotProfileStore.GetProfiles().ToList();
        var selected = BotProfileStore.GetSelectedProfile();
        var moved = 0;
        try
        {
            foreach (var group in inConfig.GroupBy(c => c.Nick.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                var nick = group.Key;
                // The owner of the folder is the only character with this nick, or else the one whose
                // server matches the server stored in the folder.
                var folderServer = Directory.Exists(Path.Combine(charactersDir, nick))
                    ? ServerOf(nick)
                    : null;
                // The nick counts as unique only across all characters, keyed ones included. If no
                // entry matches the folder's server, nobody owns the folder and the second pass
                // handles it alone.
                var owner = group.Count() == 1 && !config.Characters.Any(c => c != group.First() && c.Nick.Trim().Equals(nick, StringComparison.OrdinalIgnoreCase))
                    ? group.First()
                    : group.FirstOrDefault(c => string.Equals(c.Server?.Trim(), folderServer?.Trim(), StringComparison.OrdinalIgnoreCase));

                foreach (var entry in group)
                {
                    var key = BotProfileStore.CharacterKey(entry.Nick, entry.Server);
                    // A key already taken by another entry is reported, and this entry stays
                    // unmigrated.
                    if (config.Characters.Any(c => c != entry && string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase)))
                    {
                        notes.Add(Loc.Format("MigTwice", entry.Nick, entry.Server));
                        continue;
                    }
                    // An owned folder leaves the second pass, moved or not; otherwise the loop
                    // below would move it again, or under the folder's server while the owner
                    // keeps the old profile names.
                    inFolders.RemoveAll(folder => folder.Equals(nick, StringComparison.OrdinalIgnoreCase) && entry == owner);
                    // Only the owner moves the folder. If its merge is refused, its Key stays
                    // empty so the next run tries again. Other entries with this nick just get
                    // their key.
                    if (entry == owner && !MergeInto(nick, key, entry)) continue;
                    entry.Key = key;
                }
            }

            foreach (var folder in inFolders.ToList())
            {
                if (!Directory.Exists(Path.Combine(charactersDir, folder))) continue;
                var server = ServerOf(folder);
                if (string.IsNullOrWhiteSpace(server))
                {
                    notes.Add(Loc.Format("MigNoServer", folder));
                    continue;
                }
                // A refusal is noted inside MergeInto.
                MergeInto(folder, BotProfileStore.CharacterKey(folder, server), null);
            }
        }
        finally
        {
            // Runs even when a move throws, so the stored list always matches the renames already
            // made on disk.
            BotProfileStore.SetProfileList(profiles, selected);
        }

        // The count goes first, ahead of the backup line.
        notes.Insert(0, Loc.Format("MigDone", moved));
        return notes;

        // Server of the account that selected this character, else of the folder's first account.
        string? ServerOf(string folder)
        {
            var accounts = BotProfileStore.ReadCharacterAccounts(Path.Combine(charactersDir, folder));
            var own = accounts.FirstOrDefault(a => string.Equals(a.SelectedCharacter, folder, StringComparison.OrdinalIgnoreCase))
                      ?? accounts.FirstOrDefault();
            return own?.Servername;
        }

        // Moves a whole character folder and its bot profiles under the new name, repointing the
        // selected profile and the character entry. Refuses (with a note) when the new name is taken.
        bool MergeInto(string from, string to, CharacterEntry? entry)
        {
            var moving = profiles.Where(p => p.StartsWith(from + ".", StringComparison.OrdinalIgnoreCase)).ToList();
            // Keeps the suffix after the nick: with from "Ann", profile "Ann.Farm" becomes to +
            // ".Farm".
            var renames = moving.ToDictionary(p => p, p => to + p[from.Length..], StringComparer.OrdinalIgnoreCase);
            var fromFolder = Path.Combine(charactersDir, from);
            var toFolder = Path.Combine(charactersDir, to);
            // Every target is checked before anything moves, so a refused merge leaves files and
            // profiles untouched.
            if (renames.Values.Any(n => profiles.Contains(n, StringComparer.OrdinalIgnoreCase) || File.Exists(BotProfileStore.ProfileFile(n)) || Directory.Exists(BotProfileStore.ProfileDirectory(n))) || (Directory.Exists(fromFolder) && Directory.Exists(toFolder)))
            {
                notes.Add(Loc.Format("MigTaken", from, to));
                return false;
            }

            foreach (var (oldName, newName) in renames)
            {
                if (File.Exists(BotProfileStore.ProfileFile(oldName))) File.Move(BotProfileStore.ProfileFile(oldName), BotProfileStore.ProfileFile(newName));
                if (Directory.Exists(BotProfileStore.ProfileDirectory(oldName))) Directory.Move(BotProfileStore.ProfileDirectory(oldName), BotProfileStore.ProfileDirectory(newName));
                profiles[profiles.FindIndex(p => p.Equals(oldName, StringComparison.OrdinalIgnoreCase))] = newName;
                if (selected.Equals(oldName, StringComparison.OrdinalIgnoreCase)) selected = newName;
            }
            // The folder moves only after its profiles. A missing folder still lets the profiles
            // be renamed.
            if (Directory.Exists(fromFolder)) Directory.Move(fromFolder, toFolder);
            if (entry is not null)
            {
                entry.Profile = Rename(entry.Profile);
                entry.Profiles = entry.Profiles.Select(Rename).ToList();
            }
            moved++;
            return true;

            string? Rename(string? p) => p is not null && renames.TryGetValue(p, out var n) ? n : p;
        }
    }

    private static void CopyDirectory(string source, string target, Func<string, bool> skip)
    {
        Directory.CreateDirectory(target);
        // No overwrite, so an existing target file throws IOException and the run stops before
        // anything is moved.
        foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(source))
        {
            var name = Path.GetFileName(dir);
            if (skip(name)) continue;
            CopyDirectory(dir, Path.Combine(target, name), _ => false);
        }
    }
}
