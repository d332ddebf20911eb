/*
 * Edits one character entry in a WPF panel with three tabs: login and options, proxies, and bot
 * stats. The constructor builds the widgets, fills them from the entry and its bot profile with
 * LoadEntry and LoadBotFields, then attaches handlers. The shared _loading flag makes those
 * handlers return early while code is writing into the controls. Profile and proxy buttons act at
 * once: they change the saved entry and the edited entry, then persist through _host. The rest of
 * the form reaches Entry only when the host, on Save, uses Validate to get the first problem
 * message and Collect to write the values and build the profile settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;
using RSBot.Core;

namespace CalviVik.Manager;

/// <summary>
/// The editing page of a character.
/// </summary>
public sealed class CharacterPanel : UserControl
{
    /// <summary>
    /// Shared manager configuration; this panel reads groups, servers and characters from it and
    /// changes Proxies and ServerGames in place, persisting through _host.SaveConfig.
    /// </summary>
    private readonly ManagerConfig _config;
    /// <summary>
    /// Owns the character list, the running bots and config saving; every change that outlives the
    /// panel goes through it.
    /// </summary>
    private readonly ICharacterPanelHost _host;
    /// <summary>
    /// Lists ClientTypes.All plus the PrivateKey entry; its selected value decides which installs
    /// FillInstalls offers.
    /// </summary>
    private readonly ComboBox _clientType;
    /// <summary>
    /// Filled by FillInstalls with only the installs that match the chosen client type.
    /// </summary>
    private readonly ComboBox _install;
    /// <summary>
    /// Read-only: ShowInstall sets it to the selected install's folder, and ReloadGateways reads
    /// the game files from it.
    /// </summary>
    private readonly TextBox _directory;
    private readonly TextBlock _folderHint;

    /// <summary>
    /// The entry being edited. The profile code applies each change to this and to SavedEntry(),
    /// removing duplicates with Distinct, so it works whether or not they are the same object.
    /// </summary>
    public CharacterEntry Entry { get; }
    public bool IsNew { get; }

    /// <summary>
    /// Read by the host straight from the secret box, because Collect does not copy the passwords
    /// into Entry.
    /// </summary>
    public string Password => _password.Secret;
    public string SecondaryPassword => _passcode.Secret;

    // Resolved from the host on purpose: each panel owns its own widgets, but
    // they edit the same profile files and the same running bot the host holds.
    private BotInstance? Instance => IsNew ? null : _host.FindInstance(Entry.Id);

    /// <summary>
    /// Field initializers at the bottom of the class run before this body, so the text boxes,
    /// checkboxes and secret boxes already exist when the pages are built.
    /// </summary>
    public CharacterPanel(
        ManagerConfig config,
        CharacterEntry entry,
        bool isNew,
        ICharacterPanelHost host)
    {
        _config = config;
        _host = host;
        Entry = entry;
        IsNew = isNew;
        // Kept fixed for a saved character so that ProfileKey, and with it every profile lookup,
        // does not follow later edits of game, server or nick.
        _savedKey = entry.StorageKey;
        // A saved entry keeps the profile it was opened with.
        _profileTouched = !isNew;

        // ToList makes a copy, so adding the private entry does not change ClientTypes.All.
        var clientTypes = ClientTypes.All.ToList();
        clientTypes.Add(new(PrivateKey, Loc.Get("PrivateLocale")));
        _clientType = new ComboBox
        {
            ItemsSource = clientTypes,
            DisplayMemberPath = nameof(KeyValuePair<string, string>.Value),
            SelectedValuePath = nameof(KeyValuePair<string, string>.Key)
        };
        _install = new ComboBox
        {
            DisplayMemberPath = nameof(GameInstallation.Name),
            SelectedValuePath = nameof(GameInstallation.Id)
        };
        _directory = new TextBox { IsReadOnly = true };
        // Empty until ShowInstall reports on the selected install.
        _folderHint = Hint(string.Empty);

        // The first item, with an empty key, means no group. A group the entry names that is no
        // longer in config.Groups falls back to it.
        var groups = new List<KeyValuePair<string, string>>
        {
            new(string.Empty, Loc.Get("Ungrouped"))
        };
        groups.AddRange(config.Groups.Select(g => new KeyValuePair<string, string>(g, g)));
        _group = new ComboBox
        {
            ItemsSource = groups,
            DisplayMemberPath = nameof(KeyValuePair<string, string>.Value),
            SelectedValuePath = nameof(KeyValuePair<string, string>.Key),
            SelectedValue = groups.Any(g => g.Key == entry.Group)
                ? entry.Group
                : string.Empty
        };

        // Built before Content because UpdateProxyCurrent turns the whole page on or off through
        // this field.
        _proxyPage = BuildProxyPage();

        Content = new TabControl
        {
            Margin = new Thickness(8),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Items =
            {
                new TabItem { Header = Loc.Get("TabEdit"), Content = BuildEditPage() },
                new TabItem { Header = Loc.Get("TabProxy"), Content = _proxyPage },
                new TabItem { Header = Loc.Get("TabStats"), Content = _stats }
            }
        };

        // Filled before the handlers are attached, so loading values raises none of them. Refresh
        // then sets the running hint, the proxy line and the stats.
        LoadEntry();
        HookEvents();
        Refresh();
    }

    /// <summary>
    /// The title shows the nick at build time and does not follow later edits of the nick box.
    /// </summary>
    private FrameworkElement BuildEditPage()
    {
        var title = new TextBlock
        {
            Text = IsNew ? Loc.Get("NewCharacter") : Entry.Nick,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var typeForm = new Form();
        typeForm.Add(Loc.Get("ClientTypeLabel"), _clientType);
        typeForm.Add(Loc.Get("InstallLabel"), _install);
        typeForm.Add(Loc.Get("SilkroadDirLabel"), _directory);
        typeForm.Add(string.Empty, _folderHint);

        var loginForm = new Form();
        loginForm.Add(Loc.Get("UsernameLabel"), _username);
        loginForm.Add(Loc.Get("PasswordLabel"), _password);
        loginForm.Add(Loc.Get("ServerLabel"), _server);
        loginForm.Add(Loc.Get("GameLabel"), _game);
        loginForm.Add(Loc.Get("NickLabel"), _nick);
        loginForm.Add(Loc.Get("PasscodeLabel"), _passcode);
        loginForm.Add(Loc.Get("GatewayLabel"), _gateway);
        loginForm.Add(string.Empty, _gatewayHint);
        // New characters get a bare profile box; saved ones also get add, rename and remove
        // buttons.
        loginForm.Add(Loc.Get("ProfileLabel"), BuildProfileRow());
        loginForm.Add(string.Empty, _profileHint);
        loginForm.Add(Loc.Get("GroupLabel"), _group);

        // Each option that needs a value is placed next to its text box by WithValue, and
        // UpdateOptionFields enables the box only while the option is checked.
        var options = new StackPanel
        {
            Children =
            {
                _returnOnLogin, _reconnect, _startClient,
                WithValue(_goClientless, _goClientlessDelay, Loc.Get("Seconds")),
                _hideBot, _hideClient, _startBot,
                WithValue(_trace, _traceTarget),
                WithValue(_bindIp, _bindIpText),
                _limitRestarts,
                Hint(Loc.Get("HoverForInfo"))
            }
        };

        var boxes = new StackPanel
        {
            Children =
            {
                Box(Loc.Get("TypeBox"), typeForm),
                Box(Loc.Get("LoginBox"), loginForm)
            }
        };

        var columns = TwoColumns(boxes, Box(Loc.Get("OptionsBox"), options));

        var save = new Button
        {
            Content = Loc.Get("Save"),
            IsDefault = true,
            MinWidth = 90,
            Style = (Style)Application.Current.FindResource("PrimaryButton")
        };
        // The panel does not save itself: the host calls back into Validate and Collect.
        save.Click += (_, _) => _host.SavePanel(this);

        var actions = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(save, Dock.Left);
        actions.Children.Add(save);

        // Added after the docked Save button, so it fills the rest of the row beside it.
        _runningHint.Margin = new Thickness(12, 0, 0, 0);
        _runningHint.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(_runningHint);

        var stack = new StackPanel { Margin = new Thickness(6, 8, 6, 8) };
        stack.Children.Add(title);
        stack.Children.Add(columns);
        stack.Children.Add(actions);

        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stack
        };
    }

    /// <summary>
    /// The right-docked buttons are added in the order remove, rename, add, so the row reads
    /// profile box, +, ✎, − from left to right, and the profile box, added last, fills the
    /// remaining width.
    /// </summary>
    private FrameworkElement BuildProfileRow()
    {
        var row = new DockPanel();
        if (IsNew)
        {
            // A profile cannot be renamed before the character is saved: it is
            // the name of the folder the character is saved into.
            row.Children.Add(_profile);
            return row;
        }

        var add = new Button
        {
            Content = "+",
            ToolTip = Loc.Get("ProfileAddHint"),
            Width = 28,
            Margin = new Thickness(4, 0, 0, 0),
            Style = (Style)Application.Current.FindResource("FlatButton")
        };
        var remove = new Button
        {
            Content = "−",
            ToolTip = Loc.Get("ProfileRemoveHint"),
            Width = 28,
            Margin = new Thickness(2, 0, 0, 0),
            Style = (Style)Application.Current.FindResource("FlatButton")
        };
        var rename = new Button
        {
            Content = "✎",
            ToolTip = Loc.Get("ProfileRenameHint"),
            Width = 28,
            Margin = new Thickness(2, 0, 0, 0),
            Style = (Style)Application.Current.FindResource("FlatButton")
        };
        add.Click += (_, _) => AddProfile();
        remove.Click += (_, _) => RemoveProfile();
        rename.Click += (_, _) => RenameProfile();

        DockPanel.SetDock(remove, Dock.Right);
        DockPanel.SetDock(rename, Dock.Right);
        DockPanel.SetDock(add, Dock.Right);
        row.Children.Add(remove);
        row.Children.Add(rename);
        row.Children.Add(add);
        row.Children.Add(_profile);
        return row;
    }

    /// <summary>Is the bot profile still being run by the bot with the listed options?</summary>
    private bool InUse(string profile)
    {
        // Only a running bot can hold a profile. A stopped or missing instance never blocks
        // renaming or removing.
        if (!(Instance?.IsRunning ?? false))
            return false;

        // The running status names the profile the bot really uses. When it gives none, the saved
        // entry's profile stands in; the edited entry may already differ from what the bot started
        // with.
        var current = Instance.Status?.Profile ?? SavedEntry()?.Profile;
        return string.Equals(current, profile, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Renames the profile's stored files through BotProfileStore, then rewrites the name in both
    /// entries' profile lists and active profiles, tells the host and saves the config.
    /// </summary>
    private void RenameProfile()
    {
        var owner = Window.GetWindow(this)!;
        var profile = SelectedProfileName;
        // Only structured profile names that are listed for this character can be renamed; any
        // other name only shows a message.
        if (!ProfilePaths.IsStructured(profile) ||
            !Entry.AllProfiles().Contains(profile, StringComparer.OrdinalIgnoreCase))
        {
            Dialogs.Message(owner, Loc.Get("ProfileRenameOld"), icon: MessageBoxImage.Information);
            return;
        }
        if (InUse(profile))
        {
            Dialogs.Message(owner, Loc.Get("ProfileInUseByBot"), icon: MessageBoxImage.Information);
            return;
        }

        var answer = Dialogs.AskText(
            owner,
            Loc.Format("ProfileRenamePrompt", Shown(profile)),
            Shown(profile));
        // An empty answer, or one equal to the current shown name, is a cancel.
        if (string.IsNullOrWhiteSpace(answer) || answer.Trim() == Shown(profile))
            return;

        // The answer is a display name; StoredName turns it into the stored name under this
        // character's key. A '/' in it, or a failed store rename (its out value is discarded),
        // ends here with the unusable-name message.
        var name = BotProfileStore.StoredName(ProfileKey, answer.Trim());
        if (answer.Contains('/') || !BotProfileStore.RenameProfile(profile, name, out _))
        {
            Dialogs.Message(owner, Loc.Get("ProfileNameUnusable"), icon: MessageBoxImage.Warning);
            return;
        }

        // Replaced in place, so the renamed profile keeps its position in the list.
        UpdateProfileList(list =>
        {
            for (var i = 0; i < list.Count; i++)
                if (string.Equals(list[i], profile, StringComparison.OrdinalIgnoreCase))
                    list[i] = name;
        });

        // Each entry whose active profile was the old name now points at the new one.
        foreach (var entry in new[] { SavedEntry(), Entry }.Where(e => e != null).Distinct())
            if (string.Equals(entry!.Profile, profile, StringComparison.OrdinalIgnoreCase))
                entry.Profile = name;
        _host.ProfileRenamed(profile, name);
        _host.SaveConfig();

        // Setting the text runs OnProfileChanged like any edit of the box; NotifyBot then hands
        // the saved entry to the host.
        _profile.Text = Shown(name);
        NotifyBot();
    }

    /// <summary>What the profile box may already contain, text typed or a list entry chosen.</summary>
    private string SelectedProfileName => BotProfileStore.StoredName(ProfileKey, _profile.Text);

    /// <summary>The key the character's profiles are stored under.</summary>
    private string ProfileKey => IsNew ? NewKey() : _savedKey;

    /// <summary>
    /// Builds the key of a new character from its game, server and nick. If any of the three
    /// becomes an empty segment, the key is empty: a nick of spaces, for example, gives
    /// string.Empty however the other two read.
    /// </summary>
    private string NewKey()
    {
        var game = ProfilePaths.ToSegment(_game.Text);
        var server = ProfilePaths.ToSegment(_server.Text);
        var character = ProfilePaths.ToSegment(_nick.Text);
        return game.Length > 0 && server.Length > 0 && character.Length > 0
            ? ProfilePaths.CharacterKey(game, server, character)
            : string.Empty;
    }

    /// <summary>How a stored profile key shows up in the form and in messages.</summary>
    private string Shown(string profile) =>
        BotProfileStore.DisplayName(ProfileKey, profile);

    /// <summary>
    /// Creates a profile as a copy of the one now in the box, under a name typed by the user. The
    /// lists change only after CreateProfileFrom succeeds.
    /// </summary>
    private void AddProfile()
    {
        var owner = Window.GetWindow(this)!;
        var source = SelectedProfileName;
        var answer = Dialogs.AskText(
            owner,
            Loc.Format("ProfileNewPrompt", Shown(source)),
            string.Empty);
        if (string.IsNullOrWhiteSpace(answer))
            return;

        var askedName = answer.Trim();
        var name = BotProfileStore.StoredName(ProfileKey, askedName);
        // The check runs on both the typed name ('.' and '/' are refused) and the stored name,
        // which must be valid and not match an existing profile in any letter case.
        if (askedName.Contains('.') || askedName.Contains('/') ||
            !BotProfileStore.IsValidProfile(name) ||
            BotProfileStore.GetProfiles().Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            Dialogs.Message(owner, Loc.Get("ProfileNameUnusable"), icon: MessageBoxImage.Warning);
            return;
        }

        try
        {
            // On failure the exception message is shown and neither the lists nor the box change.
            BotProfileStore.CreateProfileFrom(source, name, Entry.Nick);
        }
        catch (Exception exception)
        {
            Dialogs.Message(
                owner,
                Loc.Format("ProfileSaveFailed", exception.Message),
                icon: MessageBoxImage.Error);
            return;
        }

        // The new profile goes to the end of both lists, and the box switches to it.
        UpdateProfileList(list => list.Add(name));
        _profile.Text = Shown(name);
        NotifyBot();
    }

    /// <summary>The entry as it is saved, which is what a running bot should see.</summary>
    private void NotifyBot()
    {
        // A character with no saved entry under this Id has nothing for a bot to pick up yet.
        var entry = SavedEntry();
        if (entry != null)
            _host.ProfilesChanged(entry);
    }

    /// <summary>
    /// Removes the selected profile from both lists, then deletes its files. The last remaining
    /// profile, or a name not listed for this character, is refused.
    /// </summary>
    private void RemoveProfile()
    {
        var owner = Window.GetWindow(this)!;
        var profile = SelectedProfileName;
        if (Entry.AllProfiles().Count <= 1 ||
            !Entry.AllProfiles().Contains(profile, StringComparer.OrdinalIgnoreCase))
        {
            Dialogs.Message(owner, Loc.Get("ProfileRemoveLast"), icon: MessageBoxImage.Information);
            return;
        }

        if (InUse(profile))
        {
            Dialogs.Message(owner, Loc.Get("ProfileInUseByBot"), icon: MessageBoxImage.Information);
            return;
        }

        if (Dialogs.Message(
                owner,
                Loc.Format("ProfileRemoveConfirm", Shown(profile), Entry.Nick),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The lists change before the files are deleted. An IO or access error only shows a
        // message, so the profile stays off the lists even if its files remain.
        UpdateProfileList(list => list.RemoveAll(
            p => string.Equals(p, profile, StringComparison.OrdinalIgnoreCase)));

        try
        {
            BotProfileStore.DeleteProfile(profile);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Dialogs.Message(
                owner,
                Loc.Format("ProfileSaveFailed", exception.Message),
                icon: MessageBoxImage.Error);
        }

        // When the saved entry was using the removed profile, it switches to the one whose shown
        // name is Default in any letter case, or else to its first profile, and the config is
        // saved again.
        var entry = SavedEntry();
        if (entry != null && string.Equals(entry.Profile, profile, StringComparison.OrdinalIgnoreCase))
        {
            entry.Profile = entry.Profiles.FirstOrDefault(p =>
                Shown(p).Equals("Default", StringComparison.OrdinalIgnoreCase))
                ?? entry.Profiles[0];
            _host.SaveConfig();
        }

        // The box shows the saved entry's active profile; without a saved entry it shows the first
        // listed item.
        _profile.Text = entry == null ? _profileItems[0] : Shown(entry.Profile);
        NotifyBot();
    }

    /// <summary>
    /// Applies the change to the profile lists of both the saved entry and the
    /// one being edited, then refreshes the profile box.
    /// </summary>
    private void UpdateProfileList(Action<List<string>> change)
    {
        foreach (var entry in new[] { SavedEntry(), Entry }.Where(e => e != null).Distinct())
        {
            var list = entry!.AllProfiles();
            change(list);
            entry.Profiles = list;
        }
        _host.SaveConfig();

        _profileItems.Clear();
        foreach (var id in Entry.Profiles)
            _profileItems.Add(Shown(id));
    }

    /// <summary>The saved entry, ignoring what the dialog has not saved yet.</summary>
    private CharacterEntry? SavedEntry() =>
        _host.Characters.FirstOrDefault(c => c.Id == Entry.Id);

    /// <summary>
    /// Left column: choose a proxy from the config and assign, clear or delete it. Right column:
    /// the form that adds a proxy or overwrites one with the same name.
    /// </summary>
    private FrameworkElement BuildProxyPage()
    {
        // With no proxy picked, Set does nothing; ProxyClear is the button that removes one.
        var set = PageButton("ProxySet", (_, _) =>
        {
            // The null-forgiving mark changes nothing at run time: a character not yet saved gives
            // a null here, and SetProxyFor's null check is what stops the assignment.
            if (SelectedProxy() is { } proxy) SetProxyFor(new[] { SavedEntry()! }, proxy);
        });
        var setAll = PageButton("ProxySetAll", (_, _) => SetProxyForAll());
        var remove = PageButton("ProxyRemove", (_, _) => RemoveProxy());
        // Passing null removes the character's proxy; SetProxyFor skips this when there is none to
        // remove.
        var noProxy = PageButton("ProxyClear", (_, _) => SetProxyFor(new[] { SavedEntry()! }, null));

        var browse = new StackPanel
        {
            Children =
            {
                _proxyList, set, setAll, remove, noProxy, _proxyCurrent,
                Hint(Loc.Get("ProxyNextConnection"))
            }
        };

        var version = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _proxySocks4,
                _proxySocks5
            }
        };

        var form = new Form();
        form.Add(Loc.Get("ProxyName"), _proxyName);
        form.Add(Loc.Get("ProxyHost"), _proxyHost);
        form.Add(Loc.Get("ProxyPort"), _proxyPort);
        form.Add(Loc.Get("ProxyUser"), _proxyUser);
        form.Add(Loc.Get("ProxyPassword"), _proxyPassword);
        form.Add(Loc.Get("ProxyVersion"), version);

        var addSave = PageButton("ProxyAddSave", (_, _) => AddOrSaveProxy());
        addSave.HorizontalAlignment = HorizontalAlignment.Left;
        addSave.MinWidth = 100;

        var edit = new StackPanel { Children = { form, addSave } };

        // Bound to the config list itself; RefreshProxyList rebinds after changes so the combobox
        // reads the list again.
        _proxyList.ItemsSource = _config.Proxies;
        // Picking a proxy copies it into the edit form, so saving under the same name overwrites
        // it.
        _proxyList.SelectionChanged += (_, _) => ShowProxy(SelectedProxy());

        var stack = new StackPanel { Margin = new Thickness(6, 8, 6, 8) };
        stack.Children.Add(TwoColumns(
            Box(Loc.Get("ProxyCurrentBox"), browse),
            Box(Loc.Get("ProxyAddBox"), edit)));
        // The page is disabled for a new character by UpdateProxyCurrent; this hint says why.
        if (IsNew)
            stack.Children.Add(Hint(Loc.Get("ProxySaveFirst")));

        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stack
        };
    }

    private ProxyEntry? SelectedProxy() => _proxyList.SelectedItem as ProxyEntry;

    /// <summary>
    /// Every proxy page button shares this look and takes its caption from the localization key.
    /// </summary>
    private static Button PageButton(string key, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = Loc.Get(key),
            Style = (Style)Application.Current.FindResource("FlatButton"),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// A null selection, as after RefreshProxyList(null), leaves whatever the form holds. Version 4
    /// selects SOCKS4, and every other value selects SOCKS5.
    /// </summary>
    private void ShowProxy(ProxyEntry? proxy)
    {
        if (proxy == null)
            return;

        _proxyName.Text = proxy.Name;
        _proxyHost.Text = proxy.Host;
        _proxyPort.Text = proxy.Port.ToString();
        _proxyUser.Text = proxy.Username;
        _proxyPassword.Secret = ProxyFormat.DecodePassword(proxy.Password);
        _proxySocks4.IsChecked = proxy.Version == 4;
        _proxySocks5.IsChecked = proxy.Version != 4;
    }

    /// <summary>
    /// Assigns a proxy to the given characters. Clearing a single character
    /// that has no proxy does nothing.
    /// </summary>
    private void SetProxyFor(IReadOnlyList<CharacterEntry> entries, ProxyEntry? proxy)
    {
        // A null in the list means a character with no saved entry, so nothing is assigned to
        // anyone.
        if (entries.Any(e => e == null))
            return;

        // Clearing one character that already has no proxy would be an empty change, so the host
        // is not called.
        if (proxy == null && entries.Count == 1 && string.IsNullOrEmpty(entries[0].Proxy))
            return;

        _host.SetProxy(entries, proxy);
    }

    /// <summary>
    /// Asks for confirmation with the total number of characters, then hands the host a copy of the
    /// whole list with the selected proxy.
    /// </summary>
    private void SetProxyForAll()
    {
        var proxy = SelectedProxy();
        if (proxy == null)
            return;

        if (Dialogs.Message(
                Window.GetWindow(this)!,
                Loc.Format("ConfirmProxySetAll", proxy.Name, _host.Characters.Count),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _host.SetProxy(_host.Characters.ToList(), proxy);
    }

    /// <summary>
    /// Deletes the selected proxy from the config and takes it off every character that named it.
    /// </summary>
    private void RemoveProxy()
    {
        var proxy = SelectedProxy();
        if (proxy == null)
            return;

        // Collected before the removal, matching names in any letter case, so the characters can
        // still be found and cleared afterwards.
        var affected = _host.Characters
            .Where(c => string.Equals(c.Proxy, proxy.Name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (Dialogs.Message(
                Window.GetWindow(this)!,
                Loc.Format("ConfirmProxyRemove", proxy.Name, affected.Count),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _config.Proxies.Remove(proxy);
        _host.SaveConfig();
        // Rebinding with no selection leaves the edit form as it was, because ShowProxy ignores
        // null.
        RefreshProxyList(null);

        if (affected.Count > 0)
            _host.SetProxy(affected, null);
    }

    /// <summary>
    /// Checks the form; only the first problem found is reported. Then it updates the proxy with
    /// the same name, in any letter case, or adds a new one. Typing a new name therefore adds a
    /// proxy instead of renaming the one shown.
    /// </summary>
    private void AddOrSaveProxy()
    {
        var name = _proxyName.Text.Trim();
        var host = _proxyHost.Text.Trim();
        var forbidden = new[] { '|', '{', '}' };

        string? problem = null;
        // Name and host must be non-empty after trimming, and the port must parse as 1 to 65535,
        // so "0" or "70000" is refused. None of the four text fields may hold '|', '{' or '}'.
        if (name.Length == 0 || host.Length == 0)
            problem = Loc.Get("ProxyNameHostRequired");
        else if (!int.TryParse(_proxyPort.Text.Trim(), out var port) || port is < 1 or > 65535)
            problem = Loc.Get("ProxyPortInvalid");
        else if (new[] { name, host, _proxyUser.Text, _proxyPassword.Secret }
                 .Any(t => t.IndexOfAny(forbidden) >= 0))
            problem = Loc.Get("ProxyInvalidChars");

        if (problem != null)
        {
            Dialogs.Message(
                Window.GetWindow(this)!,
                problem,
                icon: MessageBoxImage.Warning);
            return;
        }

        var proxy = _config.Proxies.FirstOrDefault(p =>
                              string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (proxy == null)
        {
            proxy = new ProxyEntry();
            _config.Proxies.Add(proxy);
        }
        proxy.Name = name;
        proxy.Host = host;
        // This cannot throw: the same trimmed text already passed TryParse above.
        proxy.Port = int.Parse(_proxyPort.Text.Trim());
        proxy.Username = _proxyUser.Text.Trim();
        // Stored encoded; ShowProxy decodes it back for the form.
        proxy.Password = ProxyFormat.EncodePassword(_proxyPassword.Secret);
        // Anything other than an explicit SOCKS4 check is stored as version 5.
        proxy.Version = (byte)(_proxySocks4.IsChecked == true ? 4 : 5);
        _host.SaveConfig();
        RefreshProxyList(proxy);

        // Characters already using the proxy pick up the new values.
        var users = _host.Characters
            .Where(c => string.Equals(c.Proxy, proxy.Name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (users.Count > 0)
            _host.SetProxy(users, proxy);
    }

    /// <summary>
    /// ItemsSource is cleared first because setting the same list again is not a change, and the
    /// combobox would keep showing the old items.
    /// </summary>
    private void RefreshProxyList(ProxyEntry? select)
    {
        _proxyList.ItemsSource = null;
        _proxyList.ItemsSource = _config.Proxies;
        _proxyList.SelectedItem = select;
    }

    private void UpdateProxyCurrent()
    {
        // A character that is new, or has no saved entry, cannot have a proxy, so the whole page
        // is turned off.
        var saved = IsNew ? null : SavedEntry();
        _proxyPage.IsEnabled = saved != null;
        _proxyCurrent.Text = string.IsNullOrEmpty(saved?.Proxy)
            ? Loc.Get("ProxyNone")
            : Loc.Format("ProxyInUse", saved.Proxy);
    }

    /// <summary>
    /// Two equal columns side by side, with a gap between them.
    /// </summary>
    private static Grid TwoColumns(FrameworkElement left, FrameworkElement right)
    {
        // Column 1 is the fixed 12-pixel gap; the two star columns share the rest equally and
        // never go below 300 each.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 300
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 300
        });

        // Top alignment stops the shorter box from stretching to the height of the taller one.
        left.VerticalAlignment = VerticalAlignment.Top;
        right.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(right, 2);

        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    private static GroupBox Box(string header, UIElement content) => new()
    {
        Header = header,
        Content = content,
        Padding = new Thickness(8, 4, 8, 8),
        Margin = new Thickness(0, 0, 0, 10)
    };

    /// <summary>
    /// The tooltip key is the option's key plus "Hint", so "OptTrace" gets its tooltip from
    /// "OptTraceHint".
    /// </summary>
    private static CheckBox Option(string key) => new()
    {
        Content = new TextBlock
        {
            Text = Loc.Get(key),
            TextWrapping = TextWrapping.Wrap
        },
        ToolTip = Loc.Get(key + "Hint"),
        Margin = new Thickness(0, 4, 0, 4),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Dimmed, wrapping text used for every hint and status line on the panel.
    /// </summary>
    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        Opacity = 0.7,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 2)
    };

    /// <summary>
    /// A checkbox followed by the value it enables, on the checkbox's row.
    /// The value carries the option's tooltip too.
    /// </summary>
    private static FrameworkElement WithValue(CheckBox option, TextBox value, string? unit = null)
    {
        value.Margin = new Thickness(8, 0, 0, 0);
        value.VerticalAlignment = VerticalAlignment.Center;
        // The value box shows the same tooltip, so the explanation appears on whichever of the two
        // the mouse is over.
        value.ToolTip = option.ToolTip;

        var row = new WrapPanel();
        row.Children.Add(option);
        row.Children.Add(value);
        if (unit != null)
        {
            row.Children.Add(new TextBlock
            {
                Text = unit,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        return row;
    }

    // Loaded once, when the tab is built; every later edit lives in the panel.
    private void LoadEntry()
    {
        // Held while the controls are filled, then released before LoadBotFields, which sets the
        // flag again itself.
        _loading = true;
        _nick.Text = Entry.Nick;
        _username.Text = Entry.Username;
        _server.Text = Entry.Server;
        // Offers each game already recorded for a server once, ignoring letter case, in sorted
        // order.
        _game.ItemsSource = _config.ServerGames.Values
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g)
            .ToList();
        // A saved character keeps the game its profile folder says it is in.
        // A new one gets the game of the chosen server.
        _game.Text = IsNew || !ProfilePaths.IsStructured(Entry.Key)
            ? _config.GameOf(Entry.Server) ?? string.Empty
            : Entry.Key.Split('/')[0];
        // A character's game is taken from the profile folder it is saved in,
        // so it cannot be moved from here.
        _game.IsEnabled = IsNew;
        // After this the entry's Profiles always holds its full list, even if only the current
        // profile was stored before.
        if (!IsNew)
        {
            // A character saved before listing stored only its current profile.
            Entry.Profiles = Entry.AllProfiles();
            foreach (var profile in Entry.Profiles)
                _profileItems.Add(Shown(profile));
        }
        _profile.ItemsSource = _profileItems;
        // A new character starts on Default; NickChanged may replace it once game, server and nick
        // give a key.
        _profile.Text = IsNew ? "Default" : Shown(Entry.Profile);
        // The client is started for every launch mode other than Clientless.
        _startClient.IsChecked = Entry.LaunchMode != LaunchMode.Clientless;
        _goClientless.IsChecked = Entry.GoClientless;
        _goClientlessDelay.Text = Entry.GoClientlessDelay.ToString();
        _hideBot.IsChecked = Entry.HideBot;
        _trace.IsChecked = Entry.TraceOnLogin;
        _traceTarget.Text = Entry.TraceTarget;
        _limitRestarts.IsChecked = Entry.LimitRestarts;
        _loading = false;
        // A new character reads only options from Default and keeps its empty login. A saved one
        // also takes username, server and passwords from the account in its profile.
        LoadBotFields(IsNew ? "Default" : Entry.Profile, fillLogin: !IsNew);
        UpdateHints();
    }

    /// <summary>
    /// Loads what the form shows from a bot profile, and the login fields too
    /// when asked to.
    /// </summary>
    private void LoadBotFields(string profile, bool fillLogin)
    {
        // Replaces _settings, which Collect later uses as the fallback for the Pk2 key and the
        // gateway indexes.
        _loading = true;
        _loadedProfile = profile;
        _settings = BotProfileStore.ReadProfileSettings(profile, ProfileKey);
        // The installs are read again each time, so ones added since the panel opened are offered.
        _installations = GameFolders.All();

        // The install recorded in the profile wins over the one on the entry.
        var installId = !string.IsNullOrWhiteSpace(_settings.InstallId)
            ? _settings.InstallId
            : IsNew ? string.Empty : Entry.InstallId;
        // The install id is matched in any letter case. An id that is no longer among the installs
        // gives no link, and the client type then comes from the settings.
        var linked = string.IsNullOrWhiteSpace(installId)
            ? null
            : _installations.FirstOrDefault(i =>
                string.Equals(i.Id, installId, StringComparison.OrdinalIgnoreCase));
        // With no linked install, the client type is the one stored in the settings, or Turkey. A
        // private install selects the private entry. Any other install selects its client type
        // from ClientTypes.All; when none matches, the default pair's null Key leaves nothing
        // selected.
        _clientType.SelectedValue = linked == null
            ? _settings.ClientType ?? "Turkey"
            : linked.IsPrivate
                ? PrivateKey
                : ClientTypes.All
                    .FirstOrDefault(c => string.Equals(c.Key, linked.ClientType, StringComparison.OrdinalIgnoreCase))
                    .Key;
        // Keeps the profile's install selected if it fits the client type, or else the only
        // matching install.
        FillInstalls(installId);

        _returnOnLogin.IsChecked = _settings.ReturnOnLogin;
        _reconnect.IsChecked = _settings.ReconnectOnDisconnect;
        _hideClient.IsChecked = _settings.HideClient;
        _startBot.IsChecked = _settings.StartBot;
        _bindIp.IsChecked = _settings.BindIp != "0.0.0.0";
        _bindIpText.Text = _bindIp.IsChecked == true ? _settings.BindIp : string.Empty;

        if (fillLogin)
        {
            // A new character has no username yet, so the account is looked up by profile, key and
            // the typed nick. A saved one also narrows the search by its username.
            var account = BotProfileStore.FindAccount(
                profile,
                IsNew ? null : _username.Text.Trim(),
                ProfileKey,
                (IsNew ? _nick.Text : Entry.Nick)?.Trim());
            // When no account is found, the login fields keep what they held.
            if (account != null)
            {
                _username.Text = account.Username;
                _server.Text = account.Servername;
                _password.Secret = account.Password ?? string.Empty;
                _passcode.Secret = account.SecondaryPassword ?? string.Empty;
            }
        }

        // Released before the server and gateway lists reload, because those read the controls
        // just filled.
        _loading = false;
        UpdateServers();
        ReloadGateways();
    }

    /// <summary>Switches just the options that live in the profile.</summary>
    private void LoadProfileOptions(string profile)
    {
        // Unlike LoadBotFields, this leaves _settings, the install, the gateway, the bind address
        // and the login as loaded. Collect therefore still falls back to the earlier profile's Pk2
        // key and indexes.
        _loading = true;
        _loadedProfile = profile;
        var settings = BotProfileStore.ReadProfileSettings(profile, null);
        _returnOnLogin.IsChecked = settings.ReturnOnLogin;
        _reconnect.IsChecked = settings.ReconnectOnDisconnect;
        _hideClient.IsChecked = settings.HideClient;
        _startBot.IsChecked = settings.StartBot;
        _loading = false;
    }

    /// <summary>
    /// Servers known for the chosen client type and game folder. The text
    /// already in the combobox is kept.
    /// </summary>
    private void UpdateServers()
    {
        // With an install selected, its client type decides the known servers; otherwise the
        // combobox value does.
        var install = SelectedInstall;
        var clientKey = install?.ClientType ?? _clientType.SelectedValue as string ?? string.Empty;
        var typed = _server.Text;
        // A client type with no known servers starts from an empty list.
        var hostList = _config.KnownServers.TryGetValue(clientKey, out var list) ? list : [];
        var servers = new List<string>(hostList);
        // A private install adds its own servers and cached servers, skipping any already listed
        // in another letter case: known ["A"] with install servers ["a", "B"] gives ["A", "B"].
        if (install is { IsPrivate: true })
        {
            foreach (var host in install.Servers.Concat(install.ServerCache))
                if (!servers.Contains(host, StringComparer.OrdinalIgnoreCase))
                    servers.Add(host);
        }

        _server.ItemsSource = servers;
        // Setting ItemsSource on the editable combobox can change its text, so the text typed
        // before is put back.
        _server.Text = typed;
    }

    /// <summary>
    /// Lists the gateways the chosen game can connect to. A private install
    /// carries its own list; otherwise the list is read from the game files in
    /// the background and only the latest request gets to fill the combobox.
    /// </summary>
    private async void ReloadGateways()
    {
        // Each call takes a new number. A background load that finishes after a later call has
        // started sees a different counter and drops its result.
        var load = ++_gatewayLoad;
        // Everything the load needs is captured before the await, so edits made while it runs do
        // not mix into this request.
        var install = SelectedInstall;
        var directory = _directory.Text.Trim();
        var key = install?.Pk2Key ?? _settings.Pk2Key;
        var division = _settings.DivisionIndex;
        var gateway = _settings.GatewayIndex;

        // A private install with connection data needs no file reading: the gateways are its
        // divisions' hosts, one item per division and host.
        if (install is { IsPrivate: true, HasConnection: true })
        {
            var gatewayName = _settings.GatewayName;
            // A gateway stored by name wins over the stored indexes when the install still has it.
            if (!string.IsNullOrEmpty(gatewayName) &&
                GameInstallations.TryGatewayIndices(install, gatewayName, out var foundDivision, out var foundGateway))
            {
                division = foundDivision;
                gateway = foundGateway;
            }

            var gateways = new List<GatewayItem>();
            // Two divisions with two hosts and one host give the items (0,0), (0,1) and (1,0),
            // each shown as "division name - host".
            for (var d = 0; d < install.Divisions.Count; d++)
            {
                for (var h = 0; h < install.Divisions[d].Hosts.Count; h++)
                {
                    gateways.Add(new GatewayItem
                    {
                        Division = d,
                        Gateway = h,
                        Text = install.Divisions[d].Name + " - " + install.Divisions[d].Hosts[h]
                    });
                }
            }

            // Makes any background load still running stale, so it cannot overwrite this list.
            _gatewayLoad++;
            _gateway.ItemsSource = gateways;
            // If the stored pair is not among the items, the first gateway is selected.
            _gateway.SelectedItem =
                gateways.FirstOrDefault(i => i.Division == division && i.Gateway == gateway)
                ?? gateways.FirstOrDefault();
            _gatewayHint.Text = Loc.Get("GatewayPrivate");
            return;
        }

        // Until the files are read, the stored indexes are the only choice, shown from one:
        // division 0 and gateway 2 appear as 1 and 3. Collect then keeps them if loading fails.
        var current = new GatewayItem
        {
            Division = division,
            Gateway = gateway,
            Text = Loc.Format("GatewayIndex", division + 1, gateway + 1)
        };
        _gateway.ItemsSource = new List<GatewayItem> { current };
        _gateway.SelectedIndex = 0;
        _gatewayHint.Text = Loc.Get("GatewayLoading");

        List<GatewayItem>? items = null;
        // With no folder there is nothing to read; items stays null and the hint reports the
        // gateways as unavailable.
        if (directory.Length > 0)
        {
            try
            {
                // Reads the game files on a worker thread; the await returns to the UI thread
                // before the controls are touched.
                items = await Task.Run(() => GatewayList.Load(directory, key));
            }
            catch (Exception)
            {
                // Game files that cannot be read leave the current indexes in place.
            }
        }

        // Another reload started while this one waited, and its result is the one that counts.
        if (load != _gatewayLoad)
            return;

        // A load that failed or found nothing leaves the placeholder with the stored indexes
        // selected.
        if (items == null || items.Count == 0)
        {
            _gatewayHint.Text = Loc.Get("GatewayUnavailable");
            return;
        }

        _gateway.ItemsSource = items;
        _gateway.SelectedItem =
            items.FirstOrDefault(i => i.Division == division && i.Gateway == gateway) ?? items[0];
        _gatewayHint.Text = string.Empty;
    }

    private void HookEvents()
    {
        // Switching the client type or the game folder changes which servers it
        // lists, so the combobox is reloaded rather than left pointing at the
        // previous client's list.
        _clientType.SelectionChanged += (_, _) =>
        {
            // Ignored while FillInstalls or a profile load sets the value from code.
            if (_loading)
                return;

            // No install id is carried over, so the install is chosen only when exactly one
            // matches the new client type.
            FillInstalls(null);
            UpdateServers();
            ReloadGateways();
        };
        _install.SelectionChanged += (_, _) =>
        {
            if (_loading)
                return;

            // The folder and hint must follow the new install before the servers and gateways are
            // worked out from it.
            ShowInstall();
            UpdateServers();
            ReloadGateways();
        };

        // The username does not change the profile key, but the hint is worked out again with
        // every edit.
        _username.TextChanged += (_, _) => UpdateHints();
        // The nick is part of a new character's key, so the profile list and the chosen profile
        // are looked up again.
        _nick.TextChanged += (_, _) => NickChanged();
        // The combobox rewrites its own text while it finishes the selection it
        // was already making, after the text has changed - so the profile is
        // re-worked once that has settled too.
        _server.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => ServerChanged()));
        // When SelectionChanged fires, the text still shows the old server, so the update is
        // queued to run after the combobox has written the new one.
        _server.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ServerChanged));
        // The game is part of a new character's key, so any change to its text starts a new
        // profile lookup.
        _game.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => NickChanged()));
        // Any key press counts as the user choosing the game; from then on ServerChanged no longer
        // fills it in from the server.
        _game.PreviewKeyDown += (_, _) => _gameTouched = true;
        _game.DropDownClosed += (_, _) =>
        {
            _gameTouched = true;
            Dispatcher.BeginInvoke(new Action(NickChanged));
        };
        // Every change of the box text goes through OnProfileChanged, including text set from
        // code.
        _profile.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => OnProfileChanged()));
        // Once the user picks or types a profile, it is no longer replaced by
        // the one found for the character.
        _profile.DropDownClosed += (_, _) => _profileTouched = true;
        // Together with DropDownClosed, this stops NickChanged from replacing a profile the user
        // chose.
        _profile.PreviewKeyDown += (_, _) => _profileTouched = true;

        // Each option that enables another field updates the enabled states when it is checked or
        // cleared.
        foreach (var option in new[] { _goClientless, _trace, _bindIp, _startClient })
        {
            option.Checked += (_, _) => UpdateOptionFields();
            option.Unchecked += (_, _) => UpdateOptionFields();
        }
        // Run once here so the enabled states match the values LoadEntry set before the handlers
        // existed.
        UpdateOptionFields();
    }

    /// <summary>
    /// The game folder the profile hangs under. A saved entry keeps the one its
    /// files were loaded with - only a new one follows what is being typed.
    /// </summary>
    private string PanelGame =>
        IsNew || !ProfilePaths.IsStructured(Entry.Key)
            ? ProfilePaths.ToSegment(_game.Text)
            : Entry.Key.Split('/')[0];

    private GameInstallation? SelectedInstall =>
        _install.SelectedItem as GameInstallation;

    /// <summary>Installs of the chosen client type, keeping the chosen one if it still fits.</summary>
    private void FillInstalls(string? selectId)
    {
        // The earlier value is restored rather than cleared, because this runs both inside
        // LoadBotFields, where _loading must stay set, and from the client type handler.
        var before = _loading;
        // Setting ItemsSource and SelectedItem raises the install handler, which must not reload
        // servers and gateways halfway through.
        _loading = true;
        var clientKey = _clientType.SelectedValue as string ?? string.Empty;
        // The private entry lists only private installs; any other client type lists the
        // non-private installs of that type, in any letter case.
        var matching = _installations
            .Where(i => clientKey == PrivateKey
                ? i.IsPrivate
                : !i.IsPrivate && string.Equals(i.ClientType, clientKey, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _install.ItemsSource = matching;
        // The install with the given id wins; otherwise the only match is selected, and with two
        // or more matches the user must pick.
        _install.SelectedItem =
            matching.FirstOrDefault(i => !string.IsNullOrEmpty(selectId) &&
                                         string.Equals(i.Id, selectId, StringComparison.OrdinalIgnoreCase))
            ?? (matching.Count == 1 ? matching[0] : null);
        _loading = before;
        // Called even during loading, so the folder box and hint always match the new selection.
        ShowInstall();
    }

    private void ShowInstall()
    {
        // No selection gives one of two hints, depending on whether any install matches. A
        // selected install shows the problem GameInstallations.Check finds, or else its folder.
        var selected = SelectedInstall;
        _directory.Text = selected?.Folder ?? string.Empty;
        _folderHint.Text = selected is null
            ? Loc.Get(_install.Items.Count == 0 ? "InstallNone" : "InstallPick")
            : GameInstallations.Check(selected) ?? Loc.Get("InstallFolderShown") + " " + selected.Folder;
    }

    /// <summary>
    /// Switches the form to another profile of this character.
    /// </summary>
    private void OnProfileChanged()
    {
        // Text set from code during a load must not start another load.
        if (_loading)
            return;

        var profile = SelectedProfileName;
        // Only an existing profile that differs from the one loaded switches the form. A name that
        // is new, or the loaded name typed in another letter case, only updates the hint.
        if (!string.Equals(profile, _loadedProfile, StringComparison.OrdinalIgnoreCase) &&
            BotProfileStore.GetProfiles().Contains(profile, StringComparer.OrdinalIgnoreCase))
        {
            // A new character takes over an existing profile; a saved one keeps
            // its login fixed and only switches options.
            if (IsNew)
                LoadBotFields(profile, fillLogin: true);
            else
            {
                // A saved character switches its active profile at once and tells the host,
                // without waiting for Save.
                LoadProfileOptions(profile);
                Entry.Profile = profile;
                _host.SelectProfile(Entry.Id, profile);
            }
        }

        UpdateHints();
    }

    private void UpdateOptionFields()
    {
        // Going clientless, and hiding the client, only make sense when a client is started. The
        // delay box also needs going clientless checked.
        _goClientless.IsEnabled = _startClient.IsChecked == true;
        _goClientlessDelay.IsEnabled = _goClientless.IsEnabled && _goClientless.IsChecked == true;
        _traceTarget.IsEnabled = _trace.IsChecked == true;
        _bindIpText.IsEnabled = _bindIp.IsChecked == true;
        _hideClient.IsEnabled = _startClient.IsChecked == true;
    }

    /// <summary>
    /// Tells what saving this form will do with the profile: use one that
    /// already exists, or create it from scratch.
    /// </summary>
    private void UpdateHints()
    {
        // Compares the name in the box with the profile BotProfileStore finds for this character's
        // key. For a new character whose profile is found under another name, the hint says so.
        // For a saved one in that case the hint stays empty. With no profile found, the hint tells
        // whether the typed name exists already or will be created.
        var profile = SelectedProfileName;

        var known = BotProfileStore.FindProfileOfCharacter(ProfileKey);

        _profileHint.Text = known != null && string.Equals(known, profile, StringComparison.OrdinalIgnoreCase)
            ? Loc.Format("ProfileFound", Shown(known))
            : known != null && IsNew
                ? Loc.Format("ProfileFoundElsewhere", Shown(known))
                : known != null
                    ? string.Empty
                    : BotProfileStore.GetProfiles().Contains(profile, StringComparer.OrdinalIgnoreCase)
                        ? Loc.Get("ProfileExisting")
                        : Loc.Get("ProfileNew");
    }

    /// <summary>
    /// Pushes the latest bot state into the panel.
    /// </summary>
    public void Refresh()
    {
        // Public so the host can call it whenever the bot's state changes.
        UpdateRunningState();
        UpdateProxyCurrent();
        // A saved character shows the nick it was saved with, not one typed but not yet saved.
        _stats.Show(IsNew ? Entry.Nick : SavedEntry()?.Nick ?? Entry.Nick, Instance);
    }

    private void UpdateRunningState()
    {
        // Shown only while the bot runs; the host has no instance at all for a new character.
        _runningHint.Visibility = Instance?.IsRunning == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Null when the form is valid, otherwise the message for the user.</summary>
    public string? Validate(IReadOnlyDictionary<string, string> otherProfiles)
    {
        // The checks run in order, and the first failure's message is returned, so the user fixes
        // one problem at a time.
        var profile = SelectedProfileName;
        var forbidden = new[] { '{', '}', '|' };

        if (_clientType.SelectedValue is not string)
            return Loc.Get("ClientTypeRequired");

        var install = SelectedInstall;
        if (install == null)
            return Loc.Get("InstallRequired");

        // The install may have changed on disk since it was chosen, so it is checked again here.
        var problem = GameInstallations.Check(install);
        if (problem != null)
            return problem;

        if (string.IsNullOrWhiteSpace(_username.Text))
            return Loc.Get("UsernameRequired");

        if (string.IsNullOrEmpty(_password.Secret))
            return Loc.Get("PasswordRequired");

        if (string.IsNullOrWhiteSpace(_server.Text))
            return Loc.Get("ServerRequired");

        if (string.IsNullOrWhiteSpace(_nick.Text))
            return Loc.Get("NickRequired");

        if (string.IsNullOrWhiteSpace(profile))
            return Loc.Get("ProfileRequired");

        // Another character with the same server and nick blocks saving; the character's own entry
        // is skipped by Id.
        if (_config.Characters.Any(c => c.Id != Entry.Id && c.IsSameCharacter(_server.Text, _nick.Text)))
            return Loc.Format("CharacterExists", _nick.Text.Trim(), _server.Text.Trim());

        // Only a new character needs a game, because a saved one takes its game from its stored
        // key.
        if (IsNew && ProfilePaths.ToSegment(_game.Text).Length == 0)
            return Loc.Get("GameRequired");

        // The same character cannot appear twice: they would share the bot's
        // data and the same event files.
        if (IsNew && _config.Characters.Any(c => string.Equals(c.StorageKey, ProfileKey, StringComparison.OrdinalIgnoreCase)))
            return Loc.Format("CharacterExists", _nick.Text.Trim(), _server.Text.Trim());

        // These fields must not hold '{', '}' or '|'. The passwords are not checked.
        if (new[] { _username.Text, _server.Text, _nick.Text, _directory.Text, _traceTarget.Text }
            .Any(t => t.IndexOfAny(forbidden) >= 0))
        {
            return Loc.Get("InvalidChars");
        }

        // The profile must be valid for the store before it can be checked against the other
        // characters.
        if (!BotProfileStore.IsValidProfile(profile))
            return Loc.Get("InvalidProfileName");

        // The other characters' profiles come in lower-case keys, so the name is lowered the same
        // way; the value is the owner named in the message.
        if (otherProfiles.TryGetValue(profile.ToLowerInvariant(), out var owner))
            return Loc.Format("ProfileUsedByOther", Shown(profile), owner);

        // Checked only when going clientless is on: "-1" or "abc" is refused, "0" is accepted.
        if (_goClientless.IsChecked == true &&
            (!int.TryParse(_goClientlessDelay.Text.Trim(), out var delay) || delay < 0))
        {
            return Loc.Get("GoClientlessDelayInvalid");
        }

        if (_trace.IsChecked == true && string.IsNullOrWhiteSpace(_traceTarget.Text))
            return Loc.Get("TraceTargetRequired");

        // Any address IPAddress.TryParse accepts passes, IPv4 or IPv6.
        if (_bindIp.IsChecked == true && !IPAddress.TryParse(_bindIpText.Text.Trim(), out _))
            return Loc.Get("BindIpInvalid");

        return null;
    }

    /// <summary>Fills in the entry on save. Returns the bot profile's settings.</summary>
    public ProfileSettings Collect()
    {
        // The storage key is fixed only for a new character, from game, server and nick at the
        // moment of saving.
        if (IsNew)
        {
            Entry.Key = ProfileKey;

            // A new server remembers which game it was saved under, so the next
            // character on it is offered straight into the same folder, without
            // anyone having to pick the game again.
            var server = _server.Text.Trim();
            var game = ProfilePaths.ToSegment(_game.Text);
            // Only a server with no game on record is stored, so an existing mapping is never
            // overwritten here.
            if (server.Length > 0 && game.Length > 0 && _config.GameOf(server) == null)
                _config.ServerGames[server] = game;
        }

        var install = SelectedInstall;
        // The install's client type wins. Without an install the cast relies on Validate having
        // required a string value.
        Entry.ClientType = install?.ClientType ?? (string)_clientType.SelectedValue!;
        Entry.InstallId = install?.Id ?? string.Empty;
        Entry.Username = _username.Text.Trim();
        Entry.Server = _server.Text.Trim();
        Entry.Nick = _nick.Text.Trim();
        Entry.Profile = SelectedProfileName;
        // AllProfiles is read after Profile is set, so a newly chosen profile can be included in
        // the list.
        Entry.Profiles = Entry.AllProfiles();
        Entry.Group = _group.SelectedValue as string ?? string.Empty;
        Entry.LaunchMode = _startClient.IsChecked == true ? LaunchMode.Client : LaunchMode.Clientless;
        Entry.GoClientless = _goClientless.IsChecked == true;
        // A negative delay is stored as 0, and text that is not a number also becomes 0, whether
        // or not the option is checked.
        Entry.GoClientlessDelay = int.TryParse(_goClientlessDelay.Text.Trim(), out var delay)
            ? Math.Max(0, delay)
            : 0;
        Entry.HideBot = _hideBot.IsChecked == true;
        Entry.TraceOnLogin = _trace.IsChecked == true;
        Entry.TraceTarget = _traceTarget.Text.Trim();
        Entry.LimitRestarts = _limitRestarts.IsChecked == true;
        Entry.OwnSilkroadDirectory = false;

        // With no gateway to pick from, the indexes already on the file survive.
        var gateway = _gateway.SelectedItem as GatewayItem;

        // Folder and Pk2 key come from the install, falling back to the box and the earlier
        // settings. A gateway name is stored only for a private install with connection data.
        // Without a selected gateway, the indexes of the last loaded settings are kept.
        return new()
        {
            ClientType = Entry.ClientType,
            SilkroadDirectory = install?.Folder ?? _directory.Text.Trim(),
            Pk2Key = install?.Pk2Key ?? _settings.Pk2Key,
            InstallId = Entry.InstallId,
            GatewayName = install is { IsPrivate: true, HasConnection: true } && gateway != null
                ? GameInstallations.GatewayName(install, gateway.Division, gateway.Gateway) ?? string.Empty
                : string.Empty,
            Username = Entry.Username,
            DivisionIndex = gateway?.Division ?? _settings.DivisionIndex,
            GatewayIndex = gateway?.Gateway ?? _settings.GatewayIndex,
            ReturnOnLogin = _returnOnLogin.IsChecked == true,
            ReconnectOnDisconnect = _reconnect.IsChecked == true,
            HideClient = _hideClient.IsChecked == true,
            StartBot = _startBot.IsChecked == true,
            BindIp = _bindIp.IsChecked == true ? _bindIpText.Text.Trim() : "0.0.0.0"
        };
    }

    /// <summary>
    /// A new character only: the profile box lists the profiles known for the
    /// character and shows the one found for it, or Default, unless the user
    /// already chose one.
    /// </summary>
    private void NickChanged()
    {
        // For a new character the list becomes the profiles stored under the current key. A
        // profile the user touched stays; otherwise the one found for the key is shown, or
        // Default. Setting the text runs OnProfileChanged, which may load that profile.
        if (IsNew && !_loading)
        {
            var typed = _profile.Text;
            _profileItems.Clear();
            foreach (var profile in BotProfileStore.ProfilesOfCharacter(ProfileKey))
                _profileItems.Add(Shown(profile));

            var known = BotProfileStore.FindProfileOfCharacter(ProfileKey);
            _profile.Text = _profileTouched
                ? typed
                : known != null
                    ? Shown(known)
                    : "Default";
        }
        // Runs for saved characters too, since the hint depends on the nick box.
        UpdateHints();
    }

    /// <summary>
    /// A new character takes the game on record for its server until the user
    /// picks one, before the profile is looked up again.
    /// </summary>
    private void ServerChanged()
    {
        // Only until the user has touched the game box; a server with no game on record leaves the
        // game text as it is.
        if (IsNew && !_loading && !_gameTouched)
        {
            var known = _config.GameOf(_server.Text);
            if (known != null)
                _game.Text = known;
        }
        // The server is part of a new character's key, so the profile lookup follows.
        NickChanged();
    }

    /// <summary>
    /// The client type entry that stands for private-server installs.
    /// </summary>
    private const string PrivateKey = "*Private";

    /// <summary>
    /// Refilled by LoadBotFields and filtered by FillInstalls for the install combobox.
    /// </summary>
    private List<GameInstallation> _installations = [];
    private readonly TextBox _username = new();
    private readonly SecretBox _password = new();
    private readonly ComboBox _server = new() { IsEditable = true };
    private readonly ComboBox _game = new() { IsEditable = true };
    private readonly TextBox _nick = new();
    private readonly SecretBox _passcode = new();
    private readonly ComboBox _gateway = new();
    private readonly TextBlock _gatewayHint = Hint(string.Empty);
    private readonly ComboBox _profile = new() { IsEditable = true };
    /// <summary>
    /// Observable, so clearing and refilling it in place updates the profile dropdown without
    /// rebinding.
    /// </summary>
    private readonly ObservableCollection<string> _profileItems = new();
    private readonly TextBlock _profileHint = Hint(string.Empty);
    /// <summary>
    /// Settings from the last LoadBotFields; Collect falls back on them for the Pk2 key and gateway
    /// indexes.
    /// </summary>
    private ProfileSettings _settings = new();
    /// <summary>
    /// The profile whose options the form shows; OnProfileChanged compares against it to skip
    /// reloads.
    /// </summary>
    private string? _loadedProfile;
    /// <summary>
    /// Storage key the saved entry was opened with; it is the ProfileKey of a saved character.
    /// </summary>
    private string _savedKey;
    /// <summary>
    /// Set when the user picks or types a profile, and from the start for saved characters;
    /// afterwards NickChanged keeps the typed profile.
    /// </summary>
    private bool _profileTouched;
    /// <summary>
    /// Set when the user types in or picks from the game box; afterwards ServerChanged no longer
    /// fills the game in.
    /// </summary>
    private bool _gameTouched;
    /// <summary>
    /// While set, change handlers return early so values written from code do not cascade into
    /// reloads.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Counter of gateway requests: each ReloadGateways raises it, and a background load keeps its
    /// result only if the counter is unchanged.
    /// </summary>
    private int _gatewayLoad;
    private readonly ComboBox _group;
    // Bot options
    private readonly CheckBox _returnOnLogin = Option("OptReturnOnLogin"), _reconnect = Option("OptReconnect"), _startClient = Option("OptStartClient"), _goClientless = Option("OptGoClientless"), _hideBot = Option("OptHideBot"), _hideClient = Option("OptHideClient"), _startBot = Option("OptStartBot"), _trace = Option("OptTrace"), _bindIp = Option("OptBindIp"), _limitRestarts = Option("OptLimitRestarts");
    /// <summary>
    /// Each value box sits beside the option that enables it through WithValue.
    /// </summary>
    private readonly TextBox _goClientlessDelay = new() { Width = 60 }, _traceTarget = new() { Width = 150 }, _bindIpText = new() { Width = 150 };
    /// <summary>
    /// Shown beside Save only while this character's bot is running.
    /// </summary>
    private readonly TextBlock _runningHint = Hint(Loc.Get("PanelBotRunning"));
    // Proxy tab
    private readonly ComboBox _proxyList = new() { DisplayMemberPath = nameof(ProxyEntry.Name) };
    /// <summary>
    /// Says which proxy the saved character uses, or that it has none.
    /// </summary>
    private readonly TextBlock _proxyCurrent = Hint(string.Empty);
    /// <summary>
    /// The port box starts at 1080 so a new proxy has a usual SOCKS port filled in.
    /// </summary>
    private readonly TextBox _proxyName = new(), _proxyHost = new(), _proxyPort = new() { Text = "1080", Width = 80, HorizontalAlignment = HorizontalAlignment.Left }, _proxyUser = new();
    private readonly SecretBox _proxyPassword = new();
    /// <summary>
    /// The shared GroupName makes the two buttons exclusive; SOCKS5 is checked until a proxy says
    /// otherwise.
    /// </summary>
    private readonly RadioButton _proxySocks4 = new() { Content = "4", GroupName = "socks", Margin = new Thickness(0, 0, 16, 0) }, _proxySocks5 = new() { Content = "5", GroupName = "socks", IsChecked = true };
    /// <summary>
    /// Kept so UpdateProxyCurrent can turn the whole proxy tab on and off.
    /// </summary>
    private readonly FrameworkElement _proxyPage;
    /// <summary>
    /// Shown on the stats tab and refreshed by Refresh with the nick and the running instance.
    /// </summary>
    private readonly StatsView _stats = new();

    /// <summary>
    /// Two-column grid of labeled fields: labels take their natural width and the fields fill the
    /// rest.
    /// </summary>
    private sealed class Form : Grid
    {
        public Form()
        {
            ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        }

        public void Add(string label, FrameworkElement field)
        {
            // The new row's index is the row count before adding it, so each call puts its label
            // and field below the earlier ones.
            var row = RowDefinitions.Count;
            RowDefinitions.Add(new() { Height = GridLength.Auto });

            var text = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 12, 0)
            };
            SetRow(text, row);
            Children.Add(text);

            // The field's margin is overwritten, so any margin set on it before is lost.
            field.Margin = new Thickness(0, 4, 0, 0);
            SetRow(field, row);
            SetColumn(field, 1);
            Children.Add(field);
        }
    }
}
