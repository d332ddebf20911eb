/*
 * Builds the window's menu bar and carries out its commands: opening the automations and Telegram
 * windows, importing characters from a JSON backup, exporting them, and setting the Silkroad
 * folder of each game. Import reads the backup and shows a summary. Each character is then added
 * as new, updated in place when it is already here on the same account, or skipped with a reason,
 * and the config is saved once at the end. The game folder editor writes each folder into the
 * config and into the login values of that game's characters that have no folder of their own.
 * Every change is written through ConfigStore.Save, so the file on disk follows the menu.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;
using RSBot.Core;

namespace CalviVik.Manager;

/// <summary>The window's menu: the automations, Telegram, import and export, and the settings.</summary>
internal sealed partial class MainWindow
{
    /// <summary>
    /// The open Automations window, or null when none is open; its Closed handler clears it, so the
    /// next click builds a new one.
    /// </summary>
    private AutomationsWindow? _automations;

    /// <summary>
    /// Runs once from the constructor, before StartServices, so _notifier and the coordinators are
    /// null here; the items read them only when clicked.
    /// </summary>
    private Menu BuildMenu()
    {
        var dark = new MenuItem { Header = Loc.Get("DarkTheme"), IsCheckable = true, IsChecked = _config.DarkTheme };
        dark.Click += (_, _) =>
        {
            // A checkable item has already flipped IsChecked when Click fires, so this stores the
            // new state before applying and saving it.
            _config.DarkTheme = dark.IsChecked;
            Theme.Apply(_config.DarkTheme);
            ConfigStore.Save(_config);
        };
        // The language names are shown in their own language; the texts follow at the next start.
        var language = Sub(Loc.Get("LanguageLabel"), [LanguageItem("English", "en", !Loc.IsTurkish), LanguageItem("Türkçe", "tr", Loc.IsTurkish)]);

        // The menu keeps the system's colours: its drop-downs are drawn in them whatever the theme.
        var menu = new Menu { Padding = new Thickness(4, 2, 4, 2) };
        menu.Items.Add(Item(Loc.Get("AutomationsMenu"), OpenAutomations));
        // The Telegram window is modal and works on the notifier and remote made in StartServices.
        menu.Items.Add(Item(Loc.Get("TgMenu"), () => new TelegramWindow(this, _notifier!, _config.Characters, _remote).ShowDialog()));
        menu.Items.Add(Item(Loc.Get("Import"), Import));
        menu.Items.Add(Item(Loc.Get("Export"), Export));
        menu.Items.Add(Sub(Loc.Get("SettingsMenu"), [language, dark, Item(Loc.Get("GameFoldersTitle"), EditGameFolders)]));
        return menu;
    }

    /// <summary>
    /// Only the config changes here. The message key is picked by the chosen code, so choosing "tr"
    /// shows LanguageChangedTr.
    /// </summary>
    private MenuItem LanguageItem(string name, string code, bool current)
    {
        var item = Item(name, () =>
        {
            _config.Language = code;
            ConfigStore.Save(_config);
            Dialogs.Message(this, Loc.Get(code == "tr" ? "LanguageChangedTr" : "LanguageChangedEn"), icon: MessageBoxImage.Information);
        });
        item.IsChecked = current;
        return item;
    }

    /// <summary>One Automations window at a time; a second click brings it forward.</summary>
    private void OpenAutomations()
    {
        if (_automations != null)
        {
            _automations.Activate();
            return;
        }
        // The lambdas read the config's lists on each call, so characters or groups added while
        // the window is open are seen.
        _automations = new AutomationsWindow(this, _boi!, _hwt!, _styria!, _bots, () => _config.Characters, () => _config.Groups);
        // Without this reset a later click would call Activate on a window that is already closed.
        _automations.Closed += (_, _) => _automations = null;
        _automations.Show();
    }

    // ── Import and export ─────────────────────────────────────────────────

    private CharacterEntry? Existing(ImportedCharacter character) =>
        _config.Characters.FirstOrDefault(e => e.IsSameCharacter(character.Entry.Server, character.Entry.Nick));

    /// <summary>
    /// An update needs the same username, ignoring case, so "Bob" and "bob" count as one account.
    /// </summary>
    private static bool SameAccount(CharacterEntry entry, ImportedCharacter character) =>
        string.Equals(entry.Username, character.Entry.Username, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Nothing is written until the user confirms the summary; after that each character is handled
    /// on its own and collects its own problem line.
    /// </summary>
    private void Import()
    {
        var open = new OpenFileDialog { Title = Loc.Get("ImportTitle"), Filter = "*.json|*.json" };
        if (open.ShowDialog(this) != true)
            return;
        // Read only parses; it returns the characters, the errors and the ignored names without
        // touching the config.
        var result = PhBotBackup.Read(open.FileName);
        if (result.Characters.Count == 0)
        {
            Dialogs.Message(this, Loc.Format("ImportNothing", string.Join("\n", result.Errors)), icon: MessageBoxImage.Warning);
            return;
        }

        // Only characters already here on the same account can be updated; when there are none the
        // checkbox is disabled. Example: backup of 5 with 2 new, 2 here on the same account and 1
        // here on another account gives counts 2 and 2.
        var here = result.Characters.Count(c => Existing(c) is { } e && SameAccount(e, c));
        var update = new CheckBox { Content = Loc.Get("ImportUpdateExisting"), Margin = new Thickness(0, 10, 0, 0), IsEnabled = here > 0 };
        var body = new StackPanel();
        body.Children.Add(Text(Loc.Format("ImportSummary", result.Characters.Count(c => Existing(c) == null), here)));
        body.Children.Add(update);
        body.Children.Add(Hint(Loc.Get("ImportUpdateHint")));
        if (result.Errors.Count > 0)
            body.Children.Add(Text(Loc.Get("ImportErrors") + "\n" + string.Join("\n", result.Errors)));
        if (result.Ignored.Count > 0)
            body.Children.Add(Text(Loc.Get("ImportIgnored") + "\n" + string.Join(", ", result.Ignored)));
        // Choose returns the index of the pressed button; 0 is Import, and anything else leaves
        // without a change.
        if (Choose(Loc.Get("ImportTitle"), body, "ImportButton", "Cancel") != 0)
            return;

        var added = new List<CharacterEntry>();
        // updated counts existing characters rewritten from the backup; left counts those skipped
        // because the box was not ticked.
        int updated = 0, left = 0;
        var problems = new List<string>();
        foreach (var character in result.Characters)
        {
            var nick = character.Entry.Nick;
            try
            {
                var entry = Existing(character);
                if (entry != null)
                {
                    // The order matters: another account is always a problem, then an unticked box
                    // leaves it, then a running bot is refused, and only then is it updated.
                    if (!SameAccount(entry, character))
                        problems.Add(Loc.Format("ImportOtherAccount", nick, entry.Username));
                    else if (update.IsChecked != true)
                        left++;
                    else if (_bots.Find(entry.Id) is { IsRunning: true })
                        problems.Add(Loc.Format("ImportRunning", nick));
                    else
                    {
                        UpdateFromBackup(entry, character);
                        updated++;
                    }
                    // An existing character never reaches the add path below, whatever the outcome
                    // above.
                    continue;
                }

                // The profiles are kept under the game of the server.
                var game = _config.GameOf(character.Entry.Server);
                // Without a game no character key or profile location can be built, so the
                // character is skipped.
                if (game == null)
                {
                    problems.Add(Loc.Format("ImportNoGame", nick, character.Entry.Server));
                    continue;
                }
                // Only new characters need a password in the backup; updates take whatever the
                // backup has.
                if (string.IsNullOrEmpty(character.Password))
                {
                    problems.Add(Loc.Format("ImportNoPassword", nick));
                    continue;
                }
                // The backup's own entry object becomes the configured character.
                entry = character.Entry;
                entry.Key = ProfilePaths.CharacterKey(game, entry.Server, entry.Nick);
                // A profile already stored for this key is reused; otherwise the stored name of
                // the default profile is taken.
                entry.Profile = BotProfileStore.FindProfileOfCharacter(entry.Key)
                                ?? BotProfileStore.StoredName(entry.Key, BotProfileStore.DefaultProfile);
                PhBotBackup.ApplyCalviVikValues(character);
                // Any configured character already owning the profile blocks the import, so two
                // bots never share one profile.
                if (_config.Characters.Any(c => c.AllProfiles().Contains(entry.Profile, StringComparer.OrdinalIgnoreCase)))
                {
                    problems.Add(Loc.Format("ImportProfileUsed", nick, BotProfileStore.DisplayName(entry.StorageKey, entry.Profile)));
                    continue;
                }
                // A backup without a folder gets the config's folder for the entry, or an empty
                // string when none is known.
                if (string.IsNullOrWhiteSpace(character.Settings.SilkroadDirectory))
                    character.Settings.SilkroadDirectory = _config.GameFolderOf(entry) ?? string.Empty;
                // The profile is written before the entry joins the config; if writing throws, the
                // character is not added.
                BotProfileStore.SaveCharacter(entry, character.Settings, character.Password, character.SecondaryPassword);
                _config.Characters.Add(entry);
                added.Add(entry);
                // New group names are added once, compared without case.
                if (entry.Group.Length > 0 && !_config.Groups.Contains(entry.Group, StringComparer.OrdinalIgnoreCase))
                    _config.Groups.Add(entry.Group);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // IO and access failures become a problem line; any other exception leaves the
                // method.
                problems.Add($"{nick}: {ex.Message}");
            }
        }

        // New characters are linked to their game installation as at the start.
        var linked = added.Count > 0 ? GameFolders.Migrate(_config) : null;
        // Saved even when nothing was added, since updates and new groups changed the config in
        // place.
        ConfigStore.Save(_config);
        AutomationProfiles.EnsureMade(added);
        Rebuild();
        // Example: 2 added, 1 updated and 3 left gives ImportDone with 2, 1 and 3.
        var report = Loc.Format("ImportDone", added.Count, updated, left);
        if (problems.Count > 0)
            report += "\n\n" + Loc.Get("ImportErrors") + "\n" + string.Join("\n", problems);
        if (linked is { Count: > 0 })
            report += "\n\n" + Loc.Get("InstallMigrationTitle") + "\n" + string.Join("\n", linked);
        // Any problem line turns the report into a warning.
        Dialogs.Message(this, report, icon: problems.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>The backup's settings, passwords and group; the profiles, game folder and gateway stay.</summary>
    private void UpdateFromBackup(CharacterEntry entry, ImportedCharacter character)
    {
        var from = character.Entry;
        // The group is replaced as it is; an empty group moves the character to the ungrouped
        // bucket.
        entry.Group = from.Group;
        if (entry.Group.Length > 0 && !_config.Groups.Contains(entry.Group, StringComparer.OrdinalIgnoreCase))
            _config.Groups.Add(entry.Group);
        entry.LaunchMode = from.LaunchMode;
        entry.GoClientless = from.GoClientless;
        entry.GoClientlessDelay = from.GoClientlessDelay;
        entry.HideBot = from.HideBot;
        entry.TraceOnLogin = from.TraceOnLogin;
        entry.TraceTarget = from.TraceTarget;

        // The stored settings are read first so only these five values change and the rest of the
        // profile stays.
        var settings = BotProfileStore.ReadProfileSettings(entry.Profile, entry.StorageKey);
        settings.ReturnOnLogin = character.Settings.ReturnOnLogin;
        settings.ReconnectOnDisconnect = character.Settings.ReconnectOnDisconnect;
        settings.HideClient = character.Settings.HideClient;
        settings.StartBot = character.Settings.StartBot;
        settings.BindIp = character.Settings.BindIp;
        BotProfileStore.SaveCharacter(entry, settings, character.Password, character.SecondaryPassword);
    }

    private void Export()
    {
        // With no characters the export stops before any question.
        if (_config.Characters.Count == 0)
        {
            Dialogs.Message(this, Loc.Get("ExportNothing"), icon: MessageBoxImage.Information);
            return;
        }
        // Yes exports with passwords, No without, and Cancel stops before the file dialog.
        var passwords = Dialogs.Message(this, Loc.Get("ExportPasswords"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (passwords == MessageBoxResult.Cancel)
            return;
        var save = new SaveFileDialog { Title = Loc.Get("ExportTitle"), Filter = "*.json|*.json", FileName = "accounts.json" };
        if (save.ShowDialog(this) != true)
            return;
        try
        {
            // Write builds the whole JSON and its notes; WriteAllText replaces an existing file.
            File.WriteAllText(save.FileName, PhBotBackup.Write(_config, passwords == MessageBoxResult.Yes, out var notes));
            var done = Loc.Format("ExportDone", _config.Characters.Count, save.FileName);
            Dialogs.Message(this, notes.Count == 0 ? done : done + "\n\n" + string.Join("\n", notes), icon: MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are caught; the file may be missing or partly written.
            Dialogs.Message(this, ex.Message, icon: MessageBoxImage.Error);
        }
    }

    // ── Game folders ──────────────────────────────────────────────────────

    /// <summary>
    /// The Silkroad folder of each game, written to all its characters that have no folder of
    /// their own.
    /// </summary>
    private void EditGameFolders()
    {
        // Games come from the characters, compared without case and sorted; a game with no
        // character is not listed.
        var games = _config.Characters.Select(_config.GameOfEntry)
            .Where(g => !string.IsNullOrEmpty(g))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g)
            .ToList();
        var body = new StackPanel();
        body.Children.Add(Text(Loc.Get("GameFoldersHint")));
        if (games.Count == 0)
        {
            body.Children.Add(Text(Loc.Get("GameFoldersNone")));
            // With no games the dialog shows only the hint and OK.
            Choose(Loc.Get("GameFoldersTitle"), body, "OK");
            return;
        }

        var boxes = new Dictionary<string, TextBox>();
        foreach (var game in games)
        {
            // Each box starts with the folder the config has for its game.
            var box = new TextBox { Text = _config.GameFolders.GetValueOrDefault(game) ?? string.Empty };
            // Each browse button captures its own box and game, so it fills its own row.
            var browse = BoiWindow.MakeButton("Browse", primary: false, () =>
            {
                var folder = new OpenFolderDialog { Title = game };
                if (folder.ShowDialog(this) == true)
                    box.Text = folder.FolderName;
            });
            browse.Margin = new Thickness(6, 0, 0, 0);
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var label = new TextBlock { Text = game, Width = 110, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(label, Dock.Left);
            // The box is added last, so the DockPanel gives it the space left between label and
            // button.
            DockPanel.SetDock(browse, Dock.Right);
            row.Children.Add(label);
            row.Children.Add(browse);
            row.Children.Add(box);
            body.Children.Add(row);
            boxes[game] = box;
        }

        // The same body is shown again after each warning, so typed text is kept; Cancel at any
        // round leaves without a change.
        while (true)
        {
            if (Choose(Loc.Get("GameFoldersTitle"), body, "Save", "Cancel") != 0)
                return;
            // Empty boxes pass, as they clear a folder; when all folders exist FirstOrDefault
            // yields a default pair whose Value is null.
            var missing = boxes.FirstOrDefault(b => b.Value.Text.Trim().Length > 0 && !Directory.Exists(b.Value.Text.Trim()));
            if (missing.Value == null)
                break;
            Dialogs.Message(this, Loc.Format("GameFolderMissing", missing.Key, missing.Value.Text.Trim()), icon: MessageBoxImage.Warning);
        }

        var changes = new List<string>();
        foreach (var (game, box) in boxes)
        {
            var folder = box.Text.Trim();
            var old = _config.GameFolders.GetValueOrDefault(game) ?? string.Empty;
            // Skips a game whose folder did not change: both empty, or both set and the same
            // folder.
            if (folder.Length == 0 && old.Length == 0 || folder.Length > 0 && old.Length > 0 && GameFolders.SameFolder(folder, old))
                continue;
            if (folder.Length == 0)
            {
                // Clearing removes the game's folder from the config only; the characters' login
                // files are left.
                _config.GameFolders.Remove(game);
                continue;
            }
            _config.GameFolders[game] = folder;
            // Only characters of this game without their own folder and with a login file get the
            // new folder written.
            foreach (var entry in _config.Characters.Where(c => !c.OwnSilkroadDirectory
                         && string.Equals(_config.GameOfEntry(c), game, StringComparison.OrdinalIgnoreCase)
                         && File.Exists(BotProfileStore.LoginFile(c.StorageKey))))
                BotProfileStore.SetLoginValues(entry.StorageKey, new Dictionary<string, string> { ["RSBot.SilkroadDirectory"] = folder });
            changes.Add(Loc.Format("GameFolderChanged", game, folder));
        }
        ConfigStore.Save(_config);
        // Cleared folders add no line; the title line always comes first.
        Dialogs.Message(this, string.Join("\n", changes.Prepend(Loc.Get("GameFoldersSaved"))), icon: MessageBoxImage.Information);
    }
}
