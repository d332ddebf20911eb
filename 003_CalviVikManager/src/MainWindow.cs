/*
 * Builds the manager's main window in code: a tree of groups and characters on the left, the
 * group's list or a character's panel on the right, the menu on top and a status line below. The
 * constructor lays out the controls and starts a one-second refresh timer. StartServices must be
 * called afterwards to make the automation coordinators, the Telegram parts and the tray icon, and
 * last the pipe server that bots connect through. Bot events come from BotManager into RefreshRow
 * and ShowMessage. Rebuild remakes the tree from the shared ManagerConfig and reuses one view
 * model per character id. As the panels' host it saves panels, proxies and profile choices,
 * writing the config and sending settings to connected bots.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;
using CalviVik.Manager.ViewModels;

namespace CalviVik.Manager;

/// <summary>
/// The manager's window: the characters in their groups on the left; on the right the selected
/// group's list or the selected character's panel. It owns the services and hosts the panels.
/// </summary>
internal sealed partial class MainWindow : Window, ICharacterPanelHost
{
    /// <summary>The list's columns: Loc key, the row's text and, where it has one, its brush.</summary>
    private static readonly (string Key, string Text, string? Brush)[] Columns =
    [
        ("ColNick", nameof(CharacterViewModel.Nick), nameof(CharacterViewModel.RunningBrush)),
        ("ColProfile", nameof(CharacterViewModel.Profile), null),
        ("ColConnection", nameof(CharacterViewModel.ConnectionText), nameof(CharacterViewModel.ConnectionBrush)),
        ("ColLife", nameof(CharacterViewModel.LifeText), nameof(CharacterViewModel.LifeBrush)),
        ("ColState", nameof(CharacterViewModel.StateText), null),
        ("ColLocation", nameof(CharacterViewModel.LocationText), null),
        ("ColBot", nameof(CharacterViewModel.BotText), null),
        ("ColPremium", nameof(CharacterViewModel.PremiumText), null),
    ];

    /// <summary>
    /// The config shared with the menus, panels and services; changes are written with
    /// ConfigStore.Save.
    /// </summary>
    private readonly ManagerConfig _config;
    /// <summary>
    /// Given SaveConfig, so its saves also refresh the rows.
    /// </summary>
    private readonly BotManager _bots;
    private PipeServer? _pipe;
    /// <summary>
    /// Null until StartServices; the members that dereference these with ! run only after it.
    /// </summary>
    private BoiCoordinator? _boi;
    private HwtCoordinator? _hwt;
    private StyriaCoordinator? _styria;
    private TelegramNotifier? _notifier;
    private TelegramRemote? _remote;
    /// <summary>Kept so the watcher lives as long as the window; it works through its subscriptions.</summary>
    private TelegramWatcher? _watcher;
    private TrayIcon? _tray;

    /// <summary>
    /// Each item's Tag is a GroupViewModel or a CharacterViewModel; Rebuild fills it.
    /// </summary>
    private readonly TreeView _tree = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    /// <summary>
    /// Shows _groupView, a CharacterPanel or a hint text.
    /// </summary>
    private readonly ContentControl _right = new();
    private readonly ListView _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly GridView _view = new();
    private readonly TextBlock _groupTitle = new() { FontSize = 15, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _selectedCount = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Built once by BuildList and swapped into _right when a group is chosen.
    /// </summary>
    private readonly DockPanel _groupView = new() { Margin = new Thickness(8) };
    private readonly TextBlock _status = new() { Margin = new Thickness(8, 4, 8, 4), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly DispatcherTimer _timer;

    /// <summary>One row per character id, kept across rebuilds so a row follows its bot.</summary>
    private readonly Dictionary<string, CharacterViewModel> _rows = new();
    /// <summary>
    /// Remade by each Rebuild; index 0 is always the ungrouped bucket.
    /// </summary>
    private List<GroupViewModel> _groups = [];
    /// <summary>
    /// The panel on the right, or null while a group or a hint is shown.
    /// </summary>
    private CharacterPanel? _panel;

    public MainWindow(ManagerConfig config)
    {
        _config = config;
        _bots = new BotManager(config, SaveConfig);

        Title = Loc.Get("AppTitle");
        Width = 1200;
        Height = 720;
        MinWidth = 800;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Resource references follow the theme when Theme.Apply swaps the brushes.
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        Theme.ApplyTitleBar(this);

        // Runs before Rebuild, whose ShowSelection puts _groupView on screen.
        BuildList();
        _tree.SelectedItemChanged += (_, _) => ShowSelection();
        _tree.ContextMenu = new ContextMenu();
        _tree.ContextMenuOpening += (_, e) =>
        {
            // The menu is of the item under the mouse; empty space has none.
            var item = ItemOf<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item == null)
            {
                e.Handled = true;
                return;
            }
            // A group item gets the group menu; any other item is a character row.
            Fill(_tree.ContextMenu, item.Tag is GroupViewModel group
                ? GroupMenu(group)
                : CharacterMenu([((CharacterViewModel)item.Tag).Entry]));
        };

        var buttons = new WrapPanel { Margin = new Thickness(8, 8, 8, 4) };
        buttons.Children.Add(BoiWindow.MakeButton("AddCharacter", primary: false, AddCharacter));
        buttons.Children.Add(BoiWindow.MakeButton("AddGroup", primary: false, AddGroup));
        var left = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Top);
        left.Children.Add(buttons);
        left.Children.Add(_tree);

        var columns = new Grid();
        // Left column 260 wide and at least 180, then the 5-wide splitter, then the rest for the
        // right side.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260), MinWidth = 180 });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        splitter.SetResourceReference(BorderBrushProperty, "LineBrush");
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(_right, 2);
        columns.Children.Add(left);
        columns.Children.Add(splitter);
        columns.Children.Add(_right);

        var root = new DockPanel();
        var menu = BuildMenu();
        DockPanel.SetDock(menu, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(menu);
        root.Children.Add(_status);
        // The last child fills the space left between menu and status line.
        root.Children.Add(columns);
        Content = root;

        // Each report of a bot refreshes its row; its messages go to the status line.
        _bots.Changed += RefreshRow;
        _bots.Message += ShowMessage;
        // The rows also age without a report: unresponsive bots, premium time left. This
        // constructor starts the timer.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) => RefreshRows(), Dispatcher);
        // Minimising hides the window to the tray; the tray icon opens it again.
        StateChanged += (_, _) =>
        {
            // Hide removes the window from the taskbar; ShowFromTray restores it.
            if (WindowState == WindowState.Minimized)
                Hide();
        };
        // First fill of the tree; nothing is selected yet, so the right side shows its hint.
        Rebuild();
    }

    /// <summary>
    /// Creates the services once the migrations are done, so nothing starts a bot before them.
    /// The pipe opens last: every subscriber is there when the first bot reports.
    /// </summary>
    public void StartServices()
    {
        // The migrations may have renamed characters and profiles.
        Rebuild();
        // Configure comes before EnsureMade, which uses the bot manager and save callback given
        // here.
        AutomationProfiles.Configure(_bots, SaveConfig);
        AutomationProfiles.EnsureMade(_config.Characters);

        // The coordinators share the dispatcher and bot manager and read the lists through
        // lambdas, so later changes are seen.
        var boi = _boi = new BoiCoordinator(Dispatcher, _bots, () => _config.Characters, () => _config.Groups, SaveConfig);
        var hwt = _hwt = new HwtCoordinator(Dispatcher, _bots, () => _config.Characters);
        var styria = _styria = new StyriaCoordinator(Dispatcher, _bots, () => _config.Characters, boi, hwt);
        // The automations keep out of each other's accounts only while the other one runs.
        hwt.BoiAccounts = () => boi.Progress.Running
            ? boi.Config.Accounts.Select(a => a.Key).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();
        // While HWT does not run the list is empty, so BOI may use every character.
        boi.HwtCharacters = () => hwt.Progress.Running ? hwt.Party() : new List<CharacterEntry>();
        // && binds tighter than ||: a character is used elsewhere when it is in a running HWT
        // party, or Styria uses it.
        boi.UsedElsewhere = e => hwt.Progress.Running && hwt.Party().Any(p => p.Id == e.Id) || styria.Uses(e);
        boi.Message += ShowMessage;
        // The first open of the BOI setup reads the towns from the game's archive otherwise.
        Task.Run(boi.PreloadTowns);
        hwt.Message += ShowMessage;

        _notifier = new TelegramNotifier();
        // BeginInvoke runs ShowMessage on the window's thread, whichever thread raises Error.
        _notifier.Error += text => Dispatcher.BeginInvoke(() => ShowMessage(text));
        _remote = new TelegramRemote(_notifier, Dispatcher, _bots, boi, hwt, styria, () => _config.Characters, () => _config.Groups);
        _remote.Error += text => Dispatcher.BeginInvoke(() => ShowMessage(text));
        // The watcher gets InAutomation to tell an automation's own stops from the user's.
        _watcher = new TelegramWatcher(_notifier, _bots, boi, hwt, styria, InAutomation, () => _config.Characters);

        _tray = new TrayIcon(Loc.Get("AppTitle"));
        _tray.Open += ShowFromTray;
        // Closing asks first, and the question needs the window on screen.
        _tray.Exit += () =>
        {
            ShowFromTray();
            Close();
        };
        _tray.Show();

        // Accepted connections go to the bot manager, which matches them to their bots.
        _pipe = new PipeServer();
        _pipe.Accepted += _bots.Accept;
        _pipe.Start();
    }

    /// <summary>In an automation that runs now: its own stops are not the user's.</summary>
    private bool InAutomation(CharacterEntry entry) =>
        _boi!.Progress.Running && _boi.Config.Accounts.Any(a => a.CharacterIds.Contains(entry.Id))
        || _hwt!.Progress.Running && _hwt.Party().Any(p => p.Id == entry.Id)
        || _styria!.Uses(entry);

    private void ShowFromTray()
    {
        // Show comes first: a hidden window stays minimised until its state is set back to Normal.
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Example: 3 running bots ask ConfirmCloseRunning with 3; any answer but Yes cancels the
    /// close.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // The bots stay open; the question says so when some run.
        var running = _config.Characters.Count(c => _bots.Get(c).IsRunning);
        var question = running > 0 ? Loc.Format("ConfirmCloseRunning", running) : Loc.Get("ConfirmClose");
        if (Dialogs.Message(this, question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            e.Cancel = true;
        base.OnClosing(e);
    }

    /// <summary>
    /// Stops the timer and bots first, then saves the column order and widths. Each column is found
    /// by comparing its header with the localised text of each key, which holds because the
    /// language cannot change while running. The services are disposed last.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        _bots.Shutdown();
        _boi?.Log.Flush();
        // The user may have dragged the columns into another order; each is known by its header.
        _config.ListColumns = _view.Columns
            .Select(column => new ColumnSetting
            {
                Key = Columns.First(c => Equals(column.Header, Loc.Get(c.Key))).Key,
                Width = column.Width,
            })
            .ToList();
        ConfigStore.Save(_config);
        _pipe?.Dispose();
        _remote?.Dispose();
        _notifier?.Dispose();
        _tray?.Dispose();
        base.OnClosed(e);
    }

    private void ShowMessage(string text)
    {
        // The status shows a time stamp; the tooltip keeps the full text, which the line may cut
        // with an ellipsis.
        _status.Text = DateTime.Now.ToString("HH:mm:ss") + "  " + text;
        _status.ToolTip = text;
    }

    // ── The list ──────────────────────────────────────────────────────────

    private void BuildList()
    {
        // Columns are added in the order of Columns; only their widths come from the config, and a
        // missing or zero width becomes 110.
        foreach (var (key, text, brush) in Columns)
        {
            var cell = new FrameworkElementFactory(typeof(TextBlock));
            cell.SetBinding(TextBlock.TextProperty, new Binding(text));
            if (brush != null)
                cell.SetBinding(TextBlock.ForegroundProperty, new Binding(brush));
            var saved = _config.ListColumns.FirstOrDefault(c => c.Key == key)?.Width ?? 0;
            _view.Columns.Add(new GridViewColumn
            {
                Header = Loc.Get(key),
                Width = saved > 0 ? saved : 110,
                CellTemplate = new DataTemplate { VisualTree = key == "ColNick" ? NickCell() : cell },
            });
        }
        _list.View = _view;
        _list.SelectionMode = SelectionMode.Extended;
        // The count shows only when two or more rows are selected.
        _list.SelectionChanged += (_, _) => _selectedCount.Text = _list.SelectedItems.Count > 1
            ? Loc.Format("SelectedCount", _list.SelectedItems.Count)
            : string.Empty;
        _list.MouseDoubleClick += (_, _) =>
        {
            // Selecting in the tree opens the character's panel through ShowSelection.
            if (_list.SelectedItem is CharacterViewModel row)
                Select(row.Entry.Id);
        };
        _list.ContextMenu = new ContextMenu();
        _list.ContextMenuOpening += (_, e) =>
        {
            var entries = SelectedEntries();
            // An empty selection shows no menu at all.
            if (entries.Count == 0)
            {
                e.Handled = true;
                return;
            }
            Fill(_list.ContextMenu, CharacterMenu(entries));
        };

        var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        title.Children.Add(_groupTitle);
        title.Children.Add(_selectedCount);
        DockPanel.SetDock(title, Dock.Top);
        _groupView.Children.Add(title);
        _groupView.Children.Add(_list);
    }

    /// <summary>The nick with its watch dot (green: kept open) and the icons of its builds.</summary>
    private static FrameworkElementFactory NickCell()
    {
        var dot = new FrameworkElementFactory(typeof(TextBlock));
        dot.SetValue(TextBlock.TextProperty, "● ");
        // The dot takes the running colour; the nick beside it is plain text.
        dot.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(CharacterViewModel.RunningBrush)));
        var nick = new FrameworkElementFactory(typeof(TextBlock));
        nick.SetBinding(TextBlock.TextProperty, new Binding(nameof(CharacterViewModel.Nick)));

        var icon = new FrameworkElementFactory(typeof(Image));
        // An empty binding path binds to the item itself: each element of BuildIcons is an image
        // source.
        icon.SetBinding(Image.SourceProperty, new Binding());
        icon.SetValue(FrameworkElement.WidthProperty, 16.0);
        icon.SetValue(FrameworkElement.HeightProperty, 16.0);
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 0, 0));
        var iconRow = new FrameworkElementFactory(typeof(StackPanel));
        iconRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var icons = new FrameworkElementFactory(typeof(ItemsControl));
        icons.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(CharacterViewModel.BuildIcons)));
        // The opacity applies to the whole icon row at once.
        icons.SetBinding(UIElement.OpacityProperty, new Binding(nameof(CharacterViewModel.BuildOpacity)));
        icons.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(iconRow));
        icons.SetValue(ItemsControl.ItemTemplateProperty, new DataTemplate { VisualTree = icon });

        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        row.AppendChild(dot);
        row.AppendChild(nick);
        row.AppendChild(icons);
        return row;
    }

    private CharacterViewModel Row(CharacterEntry entry)
    {
        // A view model is made once per id and reused, so bindings stay on the same object across
        // rebuilds.
        if (!_rows.TryGetValue(entry.Id, out var row))
            _rows[entry.Id] = row = new CharacterViewModel(_bots.Get(entry));
        return row;
    }

    /// <summary>Builds the tree again after characters or groups changed; the selection stays.</summary>
    private void Rebuild()
    {
        // The selection is kept by group name or character id, since all tree items are made
        // again.
        var selected = (_tree.SelectedItem as TreeViewItem)?.Tag;
        var selectedGroup = (selected as GroupViewModel)?.Name;
        var selectedId = (selected as CharacterViewModel)?.Entry.Id;

        // Rows of removed characters are dropped; ToList copies the keys first so the dictionary
        // can change.
        foreach (var id in _rows.Keys.Where(id => _config.Characters.All(c => c.Id != id)).ToList())
            _rows.Remove(id);
        // The ungrouped bucket comes first; a character of a group no longer listed goes there.
        _groups = new[] { string.Empty }.Concat(_config.Groups).Select(name => new GroupViewModel(name)).ToList();
        // Groups are matched with exact, case-sensitive ==. Example: a character in "Farm" with no
        // such group listed goes into the ungrouped bucket.
        foreach (var entry in _config.Characters.OrderBy(c => c.Nick, StringComparer.OrdinalIgnoreCase))
            (_groups.FirstOrDefault(g => g.Name == entry.Group) ?? _groups[0]).Characters.Add(Row(entry));

        _tree.Items.Clear();
        TreeViewItem? reselect = null;
        foreach (var group in _groups)
        {
            var item = new TreeViewItem { Header = GroupHeader(group), Tag = group, IsExpanded = true };
            if (group.Name == selectedGroup)
                reselect = item;
            foreach (var row in group.Characters)
            {
                var child = new TreeViewItem { Header = CharacterHeader(row), Tag = row };
                item.Items.Add(child);
                if (row.Entry.Id == selectedId)
                    reselect = child;
            }
            _tree.Items.Add(item);
        }

        // Selecting the new item raises SelectedItemChanged, which calls ShowSelection; otherwise
        // it is called here so the right side still changes.
        if (reselect != null)
            reselect.IsSelected = true;
        else
            ShowSelection();
    }

    private static StackPanel GroupHeader(GroupViewModel group)
    {
        var name = new TextBlock { Text = group.DisplayName, FontWeight = FontWeights.SemiBold };
        var summary = new TextBlock { Margin = new Thickness(6, 0, 0, 0) };
        summary.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // The explicit Source binds to the group, since the header has no data context of its own.
        summary.SetBinding(TextBlock.TextProperty, new Binding(nameof(GroupViewModel.Summary)) { Source = group });
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { name, summary } };
    }

    private static StackPanel CharacterHeader(CharacterViewModel row)
    {
        var dot = new TextBlock { Text = "● " };
        // Bound with Source, so the header follows the shared row when RefreshAll runs.
        dot.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(CharacterViewModel.RunningBrush)) { Source = row });
        var nick = new TextBlock();
        nick.SetBinding(TextBlock.TextProperty, new Binding(nameof(CharacterViewModel.Nick)) { Source = row });
        var connection = new TextBlock { Margin = new Thickness(6, 0, 0, 0), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        connection.SetBinding(TextBlock.TextProperty, new Binding(nameof(CharacterViewModel.ConnectionText)) { Source = row });
        connection.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(CharacterViewModel.ConnectionBrush)) { Source = row });
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { dot, nick, connection } };
    }

    /// <summary>One bot changed: its row, the groups' counts and its open panel.</summary>
    private void RefreshRow(BotInstance instance)
    {
        // The groups' counts change with any bot, so every group refreshes, not only the bot's
        // own.
        if (_rows.TryGetValue(instance.Entry.Id, out var row))
            row.RefreshAll();
        foreach (var group in _groups)
            group.RefreshAll();
        // A new panel has no bot yet, so only a saved character's panel is refreshed.
        if (_panel is { IsNew: false } && _panel.Entry.Id == instance.Entry.Id)
            _panel.Refresh();
    }

    private void RefreshRows()
    {
        // Runs each second from the timer and after config saves.
        foreach (var row in _rows.Values)
            row.RefreshAll();
        foreach (var group in _groups)
            group.RefreshAll();
        _panel?.Refresh();
    }

    /// <summary>Selects a character in the tree, which opens its panel.</summary>
    private void Select(string entryId)
    {
        // Walks the two tree levels; setting IsSelected opens the panel through ShowSelection.
        foreach (TreeViewItem group in _tree.Items)
            foreach (TreeViewItem item in group.Items)
                if (item.Tag is CharacterViewModel row && row.Entry.Id == entryId)
                    item.IsSelected = true;
    }

    private GroupViewModel? SelectedGroup => (_tree.SelectedItem as TreeViewItem)?.Tag as GroupViewModel;

    /// <summary>The characters chosen in the list, or the one chosen in the tree.</summary>
    private List<CharacterEntry> SelectedEntries() =>
        _right.Content == _groupView
            ? _list.SelectedItems.Cast<CharacterViewModel>().Select(r => r.Entry).ToList()
            : (_tree.SelectedItem as TreeViewItem)?.Tag is CharacterViewModel row ? [row.Entry] : [];

    private void ShowSelection()
    {
        switch ((_tree.SelectedItem as TreeViewItem)?.Tag)
        {
            case GroupViewModel group:
                _panel = null;
                _groupTitle.Text = group.DisplayName;
                _list.ItemsSource = group.Characters;
                // An empty group shows a hint instead of an empty list.
                _right.Content = group.Characters.Count == 0 ? Hint(Loc.Get("NoCharacters")) : _groupView;
                break;
            case CharacterViewModel row:
                // The open panel of this character keeps what is typed in it.
                if (_panel is { IsNew: false } && _panel.Entry.Id == row.Entry.Id)
                    return;
                // false marks a saved character; the panel loads its settings.
                ShowPanel(new CharacterPanel(_config, row.Entry, false, this));
                break;
            default:
                // Nothing is selected: the panel is dropped and a hint shown.
                _panel = null;
                _right.Content = Hint(Loc.Get("SelectGroup"));
                break;
        }
    }

    private void ShowPanel(CharacterPanel panel)
    {
        _panel = panel;
        _right.Content = panel;
    }

    private void AddCharacter()
    {
        // A new character goes into the group chosen on the left.
        var group = SelectedGroup?.Name
                    ?? ((_tree.SelectedItem as TreeViewItem)?.Tag as CharacterViewModel)?.Entry.Group
                    ?? string.Empty;
        // Nothing stays chosen on the left, so choosing there again leaves the new panel.
        if (_tree.SelectedItem is TreeViewItem selected)
            selected.IsSelected = false;
        // The new panel holds an entry that is not yet in the config; SavePanel adds it.
        ShowPanel(new CharacterPanel(_config, new CharacterEntry { Group = group }, true, this));
    }

    // ── ICharacterPanelHost ───────────────────────────────────────────────

    public IReadOnlyList<CharacterEntry> Characters => _config.Characters;

    public BotInstance? FindInstance(string entryId) => _bots.Find(entryId);

    /// <summary>
    /// Checks, writes the profile, then updates the config, and last sends the settings to a
    /// connected bot; any failing step stops the rest.
    /// </summary>
    public async void SavePanel(CharacterPanel panel)
    {
        var entry = panel.Entry;
        // Another character's profile would be shared by two bots; the key is the profile in
        // lower case, the value tells whose it is.
        var otherProfiles = new Dictionary<string, string>();
        foreach (var other in _config.Characters.Where(c => c.Id != entry.Id))
            foreach (var profile in other.AllProfiles())
                otherProfiles.TryAdd(profile.ToLowerInvariant(), $"{other.Nick} ({other.Server})");
        // Validate returns a message to show, or null when the panel may be saved.
        var problem = panel.Validate(otherProfiles);
        if (problem != null)
        {
            Dialogs.Message(this, problem, icon: MessageBoxImage.Warning);
            return;
        }

        // A new panel has no bot to look up.
        var instance = panel.IsNew ? null : _bots.Find(entry.Id);
        // A running bot that the manager cannot reach writes its own settings over these.
        if (instance is { IsRunning: true, IsConnected: false })
        {
            Dialogs.Message(this, Loc.Format("CloseBotFirst", entry.Nick), icon: MessageBoxImage.Warning);
            return;
        }

        var settings = panel.Collect();
        try
        {
            // The profile is written before the config changes, so a failure leaves the config as
            // it was.
            BotProfileStore.SaveCharacter(entry, settings, panel.Password, panel.SecondaryPassword);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Message(this, Loc.Format("ProfileSaveFailed", ex.Message), icon: MessageBoxImage.Error);
            return;
        }

        if (panel.IsNew)
            _config.Characters.Add(entry);
        // The game folder is applied after the entry is in the config.
        GameFolders.Apply(_config, entry);
        AutomationProfiles.ForgetProfiles();
        ConfigStore.Save(_config);
        if (panel.IsNew)
            AutomationProfiles.EnsureMade([entry]);
        // Select reopens the panel as a saved character, since the new panel's IsNew no longer
        // matches.
        Rebuild();
        Select(entry.Id);
        _panel?.Refresh();

        if (instance is not { IsConnected: true })
        {
            ShowMessage(Loc.Format("Saved", entry.Nick));
            return;
        }
        // The bot takes the keys it may set at once; the rest it reads at its next start.
        var lines = BotProfileStore.ProfileValues(entry, settings)
            .Where(v => BotSettableKeys.Contains(v.Key))
            .Select(v => v.Key + "=" + v.Value);
        // accounts.reload is sent only when config.set returned no error; error holds a Loc key.
        var error = await _bots.SendAsync(entry, "config.set", string.Join("\n", lines))
                    ?? await _bots.SendAsync(entry, "accounts.reload");
        ShowMessage(error == null
            ? Loc.Format("SavedRunning", entry.Nick)
            : Loc.Format("OptionsApplyFailed", Loc.Get(error)));
    }

    /// <summary>The settings a running bot accepts through config.set.</summary>
    private static readonly string[] BotSettableKeys =
    [
        "RSBot.Game.ClientType", "RSBot.SilkroadDirectory", "RSBot.SilkroadExecutable",
        "RSBot.DivisionIndex", "RSBot.GatewayIndex", "RSBot.General.EnableAutomatedLogin",
        "RSBot.General.AutoLoginAccountUsername", "RSBot.General.UseReturnScroll",
        "RSBot.General.ReconnectOnDisconnect", "RSBot.General.HideOnStartClient",
        "RSBot.General.StartBot", "RSBot.Network.BindIp", ProxyFormat.Key,
    ];

    public void SetProxy(IReadOnlyList<CharacterEntry> entries, ProxyEntry? proxy)
    {
        // The proxy's bot value is written to the login file of every chosen character.
        var value = ProxyFormat.ToBotValue(proxy!);
        var failed = new List<string>();
        foreach (var entry in entries)
        {
            // Null clears the character's proxy name.
            entry.Proxy = proxy?.Name ?? string.Empty;
            try
            {
                BotProfileStore.SetLoginValues(entry.StorageKey, new Dictionary<string, string> { [ProxyFormat.Key] = value });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed write skips the send below for this character.
                failed.Add($"{entry.Nick}: {ex.Message}");
                continue;
            }
            // A running bot uses it from its next connection.
            if (_bots.Find(entry.Id) is { IsConnected: true })
                _ = _bots.SendAsync(entry, "config.set", ProxyFormat.Key + "=" + value);
        }
        // One save after the loop, even when some writes failed.
        ConfigStore.Save(_config);
        _panel?.Refresh();

        if (failed.Count > 0)
            Dialogs.Message(this, Loc.Format("ProxySetFailed", string.Join("\n", failed)), icon: MessageBoxImage.Warning);
        else
            ShowMessage(proxy == null
                ? Loc.Format("ProxyCleared", entries.Count)
                : Loc.Format("ProxySetDone", proxy.Name, entries.Count));
    }

    /// <summary>
    /// Callback for BotManager and the coordinators: saves and refreshes the rows.
    /// </summary>
    public void SaveConfig()
    {
        ConfigStore.Save(_config);
        RefreshRows();
    }

    public void ProfilesChanged(CharacterEntry entry)
    {
        // The bot manager is told first, then the rows show the new profiles.
        _bots.NotifyProfilesChanged(entry);
        RefreshRows();
    }

    public void ProfileRenamed(string profile, string newProfile)
    {
        // Names match without case; any other name comes back unchanged.
        string Renamed(string name) => string.Equals(name, profile, StringComparison.OrdinalIgnoreCase) ? newProfile : name;
        foreach (var entry in _config.Characters)
        {
            entry.Profile = Renamed(entry.Profile);
            entry.Profiles = entry.Profiles.Select(Renamed).ToList();
        }
        // The automations keep the profiles they start a character with.
        foreach (var map in new[]
                 {
                     _boi?.Config.Profiles, _hwt?.Config.Profiles, _hwt?.Config.TrainingProfiles,
                     _styria?.Config.Profiles, _styria?.Config.TrainingProfiles,
                 })
            if (map != null)
                foreach (var key in map.Keys.ToList())
                    map[key] = Renamed(map[key]);
        // BOI renames its own uses too, then each coordinator writes its config.
        _boi?.RenameProfile(profile, newProfile);
        _boi?.Save();
        _hwt?.Save();
        _styria?.Save();
        // Dropped so the next use reads the renamed profiles again.
        AutomationProfiles.ForgetProfiles();
    }

    public async void SelectProfile(string entryId, string profile)
    {
        var entry = _config.Characters.FirstOrDefault(c => c.Id == entryId);
        // An id no longer in the config is ignored.
        if (entry == null)
            return;
        entry.Profile = profile;
        entry.Profiles = entry.AllProfiles();
        // The choice is saved before any bot is told, so it stands even when the switch fails.
        ConfigStore.Save(_config);
        RefreshRows();

        var shown = BotProfileStore.DisplayName(entry.StorageKey, profile);
        if (_bots.Find(entry.Id) is not { IsConnected: true })
        {
            ShowMessage(Loc.Format("ProfileSelected", entry.Nick, shown));
            return;
        }
        // A connected bot switches at once; error is null on success.
        var error = await _bots.SendAsync(entry, "profile.switch", profile);
        if (error == null)
            ShowMessage(Loc.Format("ProfileSwitchedBot", entry.Nick, shown));
        // A profile of another client needs the bot opened again.
        else if (error == "Err_profile_other_client")
        {
            // A relaunch happens only on Yes.
            if (Dialogs.Message(this, Loc.Format("ConfirmProfileRestart", entry.Nick, shown),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                await _bots.RelaunchAsync(entry);
        }
        else
            Dialogs.Message(this, Loc.Format("ProfileSwitchFailed", entry.Nick, shown, Loc.Get(error)), icon: MessageBoxImage.Warning);
    }

    // ── Small pieces ──────────────────────────────────────────────────────

    private static TextBlock Hint(string text)
    {
        var hint = new TextBlock { Text = text, Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return hint;
    }

    /// <summary>
    /// Walks up from the clicked element: visual parents for visuals, logical parents for others
    /// such as text runs.
    /// </summary>
    private static T? ItemOf<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element != null && element is not T)
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        return element as T;
    }

    private static void Fill(ContextMenu menu, IEnumerable<Control> items)
    {
        // Cleared first, since the same menu is filled again on each opening.
        menu.Items.Clear();
        foreach (var item in items)
            menu.Items.Add(item);
    }
}
