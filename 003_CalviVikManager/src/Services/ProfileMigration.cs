/*
 * Moves character folders, per-character bot profiles and the old default settings file from a
 * flat legacy layout under the user directory into the structured ProfilePaths layout. Run first
 * plans every move as Copy records plus profile renames, feeding both configured legacy characters
 * and unowned character folders through the local ToStructured helper without touching disk. It
 * then stops if a listed bot process runs or any target exists, backs up the user directory with
 * CopyDirectory, copies and byte-checks each file, and deletes what it wrote if a copy fails. Only
 * after every copy succeeds are entries, the profile list and BOI training profiles rewritten and
 * the journal appended. Source files are copied, never deleted.
 */
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using RSBot.Core;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalviVik.Manager.Services;

public static class ProfileMigration
{
    /// <summary>
    /// Folder under ProfilePaths.Root where files with no clear new owner are parked, keyed by
    /// their old profile name or "Default".
    /// </summary>
    const string Orphans = "_Sahipsiz";
    /// <summary>
    /// Folder under ProfilePaths.Root holding the journal moved.txt and one timestamped report per
    /// completed run.
    /// </summary>
    const string Records = "_Taşıma";

    /// <summary>
    /// <c>null</c>/<c>[]</c>: nothing to move. The reason the run stopped: nothing was touched.
    /// Result lines: the move was done.
    /// </summary>
    public static List<string>? Run(ManagerConfig config)
    {
        var user = ConfigStore.UserDirectory;
        var journal = Path.Combine(ProfilePaths.Root, Records, "moved.txt");
        // Journal lines such as "char:Ali@EU_2" or "template" mark work already done, so a later
        // run does not offer it again; matching ignores case.
        var moved = File.Exists(journal)
            ? File.ReadAllLines(journal).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var charactersDir = Path.Combine(user, "Characters");

        // Legacy entries are configured characters whose key is not yet structured and which have
        // a nick to match player files by.
        var legacyEntries = config.Characters.Where(c => !ProfilePaths.IsStructured(c.Key) && !string.IsNullOrWhiteSpace(c.Nick)).ToList();
        // Orphans are "nick@server" folders that no configured character owns by StorageKey and
        // that the journal has not marked as moved.
        var orphans = !Directory.Exists(charactersDir)
            ? []
            : Directory.GetDirectories(charactersDir).Select(Path.GetFileName).OfType<string>()
                .Where(n => n.Contains('@') && !moved.Contains("char:" + n)
                            && !config.Characters.Any(c => string.Equals(c.StorageKey, n, StringComparison.OrdinalIgnoreCase))).ToList();
        var legacyTemplate = File.Exists(Path.Combine(user, "Default.rs")) && !moved.Contains("template");
        if (legacyEntries.Count == 0 && orphans.Count == 0 && !legacyTemplate)
            return null;

        var outcome = new List<string>();
        // Any running process with one of these three names could be holding or rewriting the
        // files, so nothing is planned or written.
        if (Process.GetProcessesByName("OneBot").Length + Process.GetProcessesByName("VaroshBot").Length
            + Process.GetProcessesByName("CalviVik").Length > 0)
        {
            outcome.Add(Loc.Get("PmBotsOpen"));
            return outcome;
        }

        var profiles = BotProfileStore.GetProfiles().Where(p => !ProfilePaths.IsStructured(p)).ToList();

        // Planning: everything is gathered before anything changes.
        var copies = new List<Copy>();
        var renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Dictionary<CharacterEntry, string>();
        var report = new List<string>();
        var marks = new List<string>();
        // Queues the copies and renames for one legacy key; it only appends to copies, renames,
        // report and marks, so a skipped character leaves no trace.
        void ToStructured(string legacyKey, string nick, string newKey)
        {
            var oldDir = Path.Combine(charactersDir, legacyKey);
            if (Directory.Exists(oldDir))
            {
                foreach (var file in Directory.GetFiles(oldDir))
                    copies.Add(new Copy(file, Path.Combine(ProfilePaths.CharacterDirectory(newKey), Path.GetFileName(file))));
                report.Add($"{oldDir} -> {ProfilePaths.CharacterDirectory(newKey)}");
                marks.Add("char:" + legacyKey);
            }

            foreach (var profile in profiles.Where(p => p.StartsWith(legacyKey + ".", StringComparison.OrdinalIgnoreCase)))
            {
                var suffix = ProfilePaths.ToSegment(profile[(legacyKey.Length + 1)..]);
                // A suffix that ToSegment reduces to nothing gets no rename, so that profile stays
                // under its old name.
                if (suffix.Length == 0) continue;

                var to = ProfilePaths.Prefix(newKey) + suffix;
                renames[profile] = to;
                report.Add($"{profile} -> {to}");

                var settings = Path.Combine(user, profile + ".rs");
                if (File.Exists(settings))
                    copies.Add(new Copy(settings, ProfilePaths.SettingsFile(to)));

                var profileDir = Path.Combine(user, profile);
                if (!Directory.Exists(profileDir)) continue;
                foreach (var file in Directory.GetFiles(profileDir))
                {
                    var name = Path.GetFileName(file);
                    // The player file is recognised by the trimmed nick, and is renamed to the
                    // name CharacterNameOf derives from the new profile.
                    if (name.Equals(nick + ".rs", StringComparison.OrdinalIgnoreCase))
                        copies.Add(new Copy(file, ProfilePaths.PlayerFile(to, ProfilePaths.CharacterNameOf(to))));
                    else if (name.Equals("autologin.data", StringComparison.OrdinalIgnoreCase))
                        copies.Add(new Copy(file, Path.Combine(ProfilePaths.ProfileDirectory(to), name)));
                    else // e.g. the player logged in under another name; no owner is made up
                    {
                        copies.Add(new Copy(file, Path.Combine(ProfilePaths.Root, Orphans, profile, name)));
                        report.Add($"{file} -> {Orphans}\\{profile}\\{name} ({Loc.Get("PmOrphanReason")})");
                    }
                }
            }
        }

        foreach (var entry in legacyEntries)
        {
            var game = config.GameOf(entry.Server);
            if (game is null)
            {
                outcome.Add(Loc.Format("PmNoGame", entry.Nick, entry.Server));
                continue;
            }

            var newKey = ProfilePaths.CharacterKey(game, entry.Server, entry.Nick);
            // The first entry to claim a structured key wins; a later entry mapping to the same
            // key, or one colliding with an existing entry, is reported and skipped.
            if (config.Characters.Any(c => !ReferenceEquals(c, entry) &&
                                           string.Equals(c.StorageKey, newKey, StringComparison.OrdinalIgnoreCase)) || pending.ContainsValue(newKey))
            {
                outcome.Add(Loc.Format("PmTwice", entry.Nick, entry.Server));
                continue;
            }

            pending[entry] = newKey;
            // The legacy directory is found by StorageKey, while the trimmed nick is what player
            // file names are compared against.
            ToStructured(entry.StorageKey, entry.Nick.Trim(), newKey);
        }

        foreach (var legacyKey in orphans)
        {
            var cut = legacyKey.IndexOf('@');
            var nick = legacyKey[..cut];
            var server = legacyKey[(cut + 1)..];
            // The folder name alone is not trusted: its server part must equal the saved server
            // name with dots turned into underscores, e.g. saved "EU.2" confirms "Ali@EU_2".
            var saved = BotProfileStore.ReadCharacterAccounts(Path.Combine(charactersDir, legacyKey)).FirstOrDefault()?.Servername;
            var game = config.GameOf(server);
            if (game is null || !string.Equals(saved?.Replace('.', '_'), server, StringComparison.OrdinalIgnoreCase))
            {
                outcome.Add(Loc.Format("PmOrphanUnsure", legacyKey));
                continue;
            }

            // Orphans are not added to pending, so they get files and profile renames but no
            // config entry is changed for them.
            ToStructured(legacyKey, nick, ProfilePaths.CharacterKey(game, saved!, nick));
        }

        if (legacyTemplate)
        {
            copies.Add(new Copy(Path.Combine(user, "Default.rs"),
                Path.Combine(ProfilePaths.TemplateDirectory, ProfilePaths.SettingsFileName)));
            report.Add(@"Default.rs -> _Şablon\settings.rs");

            // Old server-prefixed files that landed here because no character knew them; they are
            // parked, not thrown away unsorted.
            var leftovers = Path.Combine(user, "Default");
            if (Directory.Exists(leftovers))
                foreach (var file in Directory.GetFiles(leftovers))
                {
                    copies.Add(new Copy(file, Path.Combine(ProfilePaths.Root, Orphans, "Default", Path.GetFileName(file))));
                    report.Add($@"{file} -> {Orphans}\Default\{Path.GetFileName(file)} ({Loc.Get("PmOrphanReason")})");
                }

            marks.Add("template");
        }

        // Warnings gathered so far stay after the leading "nothing" message.
        if (copies.Count == 0 && pending.Count == 0)
        {
            outcome.Insert(0, Loc.Get("PmNothing"));
            return outcome;
        }

        // A target that already exists would keep its name taken and the bot would go on reading
        // the old file, so this is checked before anything is written.
        var taken = copies.Where(c => File.Exists(c.Target)).Select(c => c.Target).ToList();
        if (taken.Count > 0)
        {
            outcome.Add(Loc.Format("PmTaken", string.Join(", ", taken.Take(5))));
            return outcome;
        }

        // The backup folder is stamped to the second, and CopyDirectory never overwrites, so a
        // clash throws and ends the run here.
        var backup = Path.Combine(AppContext.BaseDirectory, "Backups", $"User-{DateTime.Now:yyyyMMdd-HHmmss}-profiles");
        try
        {
            // Only a top-level Logs folder is skipped; nested folders are copied with a predicate
            // that skips nothing.
            CopyDirectory(user, backup, n => n.Equals("Logs", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            outcome.Add(Loc.Format("MigBackupFailed", e.Message));
            return outcome;
        }
        outcome.Add(Loc.Format("MigBackup", backup));

        var written = new List<string>();
        try
        {
            foreach (var copy in copies)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(copy.Target)!);
                // Overwrite is off because targets were checked as free; a file appearing since
                // then makes the copy throw and the rollback runs.
                File.Copy(copy.Source, copy.Target, overwrite: false);
                written.Add(copy.Target);
                // Each copy is compared byte for byte with its source, and a mismatch is thrown as
                // IOException so it goes through the same rollback.
                if (!File.ReadAllBytes(copy.Source).AsSpan().SequenceEqual(File.ReadAllBytes(copy.Target)))
                    throw new IOException(Loc.Format("PmVerifyFailed", copy.Target));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only targets created in this run are removed; sources and the backup stay as they
            // were.
            foreach (var path in written)
            {
                try { File.Delete(path); } catch (IOException) { }
            }
            outcome.Add(Loc.Format("PmFailed", e.Message));
            return outcome;
        }

        // Recording: the entries, the profile list and BOI's training profiles follow the moves.
        foreach (var (entry, key) in pending)
        {
            // Entries take their new key and every renamed profile name; Distinct drops duplicates
            // if two old names map to one new name.
            entry.Key = key;
            entry.Profile = renames.TryGetValue(entry.Profile ?? string.Empty, out var to) ? to : entry.Profile;
            entry.Profiles = entry.Profiles.Select(p => renames.TryGetValue(p, out var v) ? v : p).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The global profile list is rewritten with the same map, and the selected profile follows
        // its rename when it has one.
        var all = BotProfileStore.GetProfiles().Select(p => renames.TryGetValue(p, out var v) ? v : p).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var current = BotProfileStore.GetSelectedProfile();
        BotProfileStore.SetProfileList(all, renames.TryGetValue(current, out var pick) ? pick : current);

        // A training entry left on an old profile name would silently point at nothing.
        var boi = BoiStore.Load();
        var touched = false;
        foreach (var training in boi.Config.Training.Values)
        {
            if (!renames.TryGetValue(training.Profile ?? string.Empty, out var to)) continue;
            training.Profile = to;
            touched = true;
        }
        // BOI is saved only when at least one training profile actually changed.
        if (touched) BoiStore.Save(boi);

        Directory.CreateDirectory(Path.Combine(ProfilePaths.Root, Records));
        File.WriteAllLines(Path.Combine(ProfilePaths.Root, Records, $"{DateTime.Now:yyyyMMdd-HHmmss}.txt"),
            new[] { "backup: " + backup }.Concat(report));
        // Marks from ToStructured and the template step, plus a "profile:" line for each renamed
        // profile, are appended to the journal.
        File.AppendAllLines(journal, marks.Concat(renames.Keys.Select(k => "profile:" + k)));

        // The summary goes first, ahead of the backup message and any skip warnings collected
        // during planning.
        outcome.Insert(0, Loc.Format("PmDone", pending.Count, renames.Count, copies.Count));
        return outcome;
    }

    /// <summary>
    /// Recursively copies files and subfolders; skip is applied only to the direct subfolders of
    /// source.
    /// </summary>
    static void CopyDirectory(string source, string target, Func<string, bool> skip)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(source))
        {
            var name = Path.GetFileName(dir);
            if (!skip(name)) CopyDirectory(dir, Path.Combine(target, name), _ => false);
        }
    }

    /// <summary>
    /// One planned file copy from an existing source to a target path that must not yet exist.
    /// </summary>
    private sealed record Copy(string Source, string Target);
}
