/*
 * Builds the BOI view: a header with a summary line, the run buttons and an overall-progress line,
 * above three tabs for the per-round progress grid, a filterable live log and the schedule setup.
 * Config, plan, progress and log are all read from the BoiCoordinator passed in; the view renders
 * them and forwards each edit back to it, saving the config after every change. Refresh repaints
 * the header and the grid on the coordinator's Changed event and on a one-second timer. The log
 * tab is updated line by line from the log's Added event and rebuilt on Cleared or a filter
 * change. The setup page is rebuilt from scratch after structural edits, and Detach has to be
 * called when the view goes away so the timer and the three subscriptions stop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Protocol;
using CalviVik.Manager.Services;

namespace CalviVik.Manager;

/// <summary>Go Go BOI! — the progress view and the schedule setup.</summary>
internal sealed class BoiWindow : UserControl
{
    /// <summary>
    /// Static, so every instance of the view shares them; any level other than these three falls
    /// back to the theme's TextBrush in ToRow.
    /// </summary>
    private static readonly Brush SuccessBrush = Frozen("#22C55E");
    private static readonly Brush WarningBrush = Frozen("#F59E0B");
    private static readonly Brush ErrorBrush = Frozen("#EF4444");

    private readonly BoiCoordinator _boi;
    private readonly BotManager _bots;
    private readonly Func<IEnumerable<CharacterEntry>> _entries;

    private readonly TextBlock _summary = new()
    {
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 8)
    };
    private readonly TextBlock _detail = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly ListView _list = new()
    {
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent
    };
    private readonly StackPanel _setup = new();
    /// <summary>
    /// The five run buttons, kept as fields because Refresh enables or disables each one from the
    /// running and paused flags.
    /// </summary>
    private readonly Button _start, _pause, _resume, _stop, _reset;

    // The town list needs the localized game data; loaded once, on the first visit to the setup tab.
    private List<ArenaTown>? _towns;
    /// <summary>
    /// Both are filled by LoadTowns through the ??= calls, so a later build retries the load only
    /// while _towns is still null; a non-null error takes precedence over every other town note in
    /// BuildSetup.
    /// </summary>
    private string? _townsError;

    /// <summary>
    /// Ticks once a second on this control's dispatcher, so bot-side status read in Refresh
    /// (connection, battle, stage) is repainted even when the coordinator raises no Changed.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// The window holding this control; the null-forgiving operator assumes the control is already
    /// in a window, which holds for the click handlers that show dialogs through it.
    /// </summary>
    private Window Host => Window.GetWindow(this)!;

    public BoiWindow(BoiCoordinator boi, BotManager bots, Func<IEnumerable<CharacterEntry>> entries)
    {
        _boi = boi;
        _bots = bots;
        _entries = entries;

        // Stop and Reset ask first.
        _start = MakeButton("BoiStart", primary: true, () => _boi.Start(true));
        _pause = MakeButton("BoiPause", primary: false, () => _boi.Pause());
        _resume = MakeButton("BoiResume", primary: false, () => _boi.Resume());
        // Stop and Reset act only on an explicit Yes; No or closing the dialog leaves the run as
        // it is.
        _stop = MakeButton("BoiStop", primary: false, () =>
        {
            if (Dialogs.Message(Host, Loc.Get("BoiStopConfirm"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                _boi.Stop();
        });
        _reset = MakeButton("BoiReset", primary: false, () =>
        {
            if (Dialogs.Message(Host, Loc.Get("BoiResetConfirm"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                _boi.Reset();
        });

        // Buttons appear left to right in the order start, pause, resume, stop, reset.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var button in new[] { _start, _pause, _resume, _stop, _reset })
            buttons.Children.Add(button);

        // While stopped, the plan is synced so it picks up changes made since the last run.
        if (!_boi.Progress.Running)
            _boi.SyncPlan();
        // BuildList fixes the grid's columns once; BuildSetup returns at once here because
        // _setupOpened is still false, so the setup page costs nothing until its tab is opened.
        BuildList();
        BuildSetup();

        var tabs = new TabControl { Background = Brushes.Transparent };
        tabs.Items.Add(new TabItem { Header = Loc.Get("BoiTabProgress"), Content = _list });

        tabs.Items.Add(new TabItem { Header = Loc.Get("BoiTabLog"), Content = BuildLog() });

        tabs.Items.Add(new TabItem { Header = Loc.Get("BoiTabSetup") });
        var setupTab = (TabItem)tabs.Items[^1];
        setupTab.Content = new ScrollViewer { Content = _setup, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // The setup page is built once its tab is first opened.
        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a bubbling routed event, so selection changes of combo boxes
            // inside the tabs (log filters, setup choices) also arrive here; the Source check
            // keeps only the tab control's own switches, and _setupOpened makes the build happen
            // just once.
            if (e.Source != tabs || tabs.SelectedItem != setupTab || _setupOpened)
                return;
            _setupOpened = true;
            BuildSetup();
        };

        // Summary, buttons and detail dock to the top in that order; the tab control, added last,
        // fills the remaining space as the DockPanel's last child.
        var all = new DockPanel { Margin = new Thickness(14) };
        foreach (var element in new UIElement[] { _summary, buttons, _detail })
        {
            DockPanel.SetDock(element, Dock.Top);
            all.Children.Add(element);
        }
        all.Children.Add(tabs);
        Content = all;

        // Refresh is driven both by the coordinator's Changed event and by the timer below.
        _boi.Changed += Refresh;
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal,
            (_, _) => Refresh(), Dispatcher);
        _timer.Start();
        _boi.Log.Added += OnLogAdded;
        _boi.Log.Cleared += RefreshLog;
        // Fills the header and the grid at once, before the first timer tick.
        Refresh();
    }

    /// <summary>
    /// Declared after the constructor but already false when it runs; set by the first switch to
    /// the setup tab and never reset.
    /// </summary>
    private bool _setupOpened;

    /// <summary>Called when the tab closes.</summary>
    public void Detach()
    {
        // Without these removals the coordinator and its log would keep referencing this view, and
        // the timer would keep refreshing it after its tab is gone.
        _timer.Stop();
        _boi.Changed -= Refresh;
        _boi.Log.Added -= OnLogAdded;
        _boi.Log.Cleared -= RefreshLog;
    }

    /// <summary>
    /// Localizes the label from key and looks the style up in the application's resources, so an
    /// unknown style key makes FindResource throw; click runs without arguments from the Click
    /// handler.
    /// </summary>
    internal static Button MakeButton(string key, bool primary, Action click)
    {
        var button = new Button
        {
            Content = Loc.Get(key),
            MinWidth = 90,
            Margin = new Thickness(0, 0, 8, 0),
            Style = (Style)Application.Current.FindResource(primary ? "PrimaryButton" : "FlatButton")
        };
        button.Click += (_, _) => click();
        return button;
    }

    private static Brush Frozen(string color)
    {
        // Parses a hex color string; freezing makes the brush read-only, which lets WPF share one
        // instance across elements and threads.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    // The log view shows at most the last MaxLogRows lines that pass the filters.
    private const int MaxLogRows = 5000;
    /// <summary>
    /// Not readonly: RefreshLog replaces the collection and rebinds the list, and OnLogAdded then
    /// appends to whichever collection is current.
    /// </summary>
    private ObservableCollection<LogRow> _logRows = new();
    private readonly ListBox _logList = new()
    {
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent
    };
    private readonly ComboBox _logCharacter = new() { MinWidth = 170, Margin = new Thickness(0, 0, 8, 0) };
    private readonly ComboBox _logLevel = new() { MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
    private readonly ComboBox _logRound = new() { MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
    /// <summary>
    /// Starts checked; ScrollToEnd consults it on every rebuild and every appended line.
    /// </summary>
    private readonly CheckBox _logAutoScroll = new() { IsChecked = true, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 12, 0) };

    private UIElement BuildLog()
    {
        // Each row is a TextBlock bound to a LogRow's Text and Brush, in a monospace font that
        // wraps.
        var rowTemplate = new FrameworkElementFactory(typeof(TextBlock));
        rowTemplate.SetBinding(TextBlock.TextProperty, new Binding(nameof(LogRow.Text)));
        rowTemplate.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(LogRow.Brush)));
        rowTemplate.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Consolas"));
        rowTemplate.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        _logList.ItemTemplate = new DataTemplate { VisualTree = rowTemplate };
        _logList.ItemsSource = _logRows;
        // A log is flat and only ever grows at its end: virtualized, its rows cost a screenful of
        // visuals instead of one container per line.
        VirtualizingPanel.SetIsVirtualizing(_logList, true);
        // With horizontal scrolling disabled the rows are given the list's width, which is what
        // lets the template's wrapping take effect instead of long lines running off to the right.
        ScrollViewer.SetHorizontalScrollBarVisibility(_logList, ScrollBarVisibility.Disabled);

        // Level filter items are key/label pairs: the empty key means all levels, and every other
        // key is the enum member's name, exactly what Matches compares against
        // entry.Level.ToString(); labels come from keys of the form BoiLogLevel plus that name.
        _logLevel.ItemsSource = new[] { new KeyValuePair<string, string>("", Loc.Get("BoiLogAll")) }
            .Concat(Enum.GetValues<BoiLogLevel>().Select(l =>
                new KeyValuePair<string, string>(l.ToString(), Loc.Get("BoiLogLevel" + l)))).ToList();
        _logLevel.DisplayMemberPath = "Value";
        _logLevel.SelectedValuePath = "Key";
        _logLevel.SelectedIndex = 0;
        _logCharacter.DisplayMemberPath = "Value";
        _logCharacter.SelectedValuePath = "Key";
        _logRound.DisplayMemberPath = "Value";
        _logRound.SelectedValuePath = "Key";
        // The character and round lists are filled only after their display and value paths are
        // set, and the selection handlers are attached afterwards, so this first fill does not
        // trigger a rebuild.
        FillLogFilters();
        foreach (var selector in new[] { _logCharacter, _logLevel, _logRound })
            selector.SelectionChanged += (_, _) => RefreshLog();

        _logAutoScroll.Content = Loc.Get("BoiLogAutoScroll");
        var controls = new WrapPanel { Margin = new Thickness(0, 6, 0, 8) };
        controls.Children.Add(_logCharacter);
        controls.Children.Add(_logLevel);
        controls.Children.Add(_logRound);
        controls.Children.Add(_logAutoScroll);
        var debug = new CheckBox
        {
            Content = Loc.Get("BoiLogDebug"),
            ToolTip = Loc.Get("BoiLogDebugHint"),
            IsChecked = _boi.Config.DebugLog,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 12, 0)
        };
        // Matches reads the config's DebugLog flag, so the list is rebuilt after each switch to
        // show or hide the debug lines already logged.
        debug.Checked += (_, _) => { _boi.SetDebugLog(true); RefreshLog(); };
        debug.Unchecked += (_, _) => { _boi.SetDebugLog(false); RefreshLog(); };
        controls.Children.Add(debug);
        controls.Children.Add(MakeButton("BoiLogClear", primary: false, () =>
        {
            if (Dialogs.Message(Host, Loc.Get("BoiLogClearConfirm"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                _boi.Log.Clear();
        }));
        controls.Children.Add(MakeButton("BoiLogExport", primary: false, ExportLog));

        var panel = new DockPanel();
        DockPanel.SetDock(controls, Dock.Top);
        panel.Children.Add(controls);
        panel.Children.Add(_logList);
        // Fills the list once from the entries logged so far; later lines arrive through
        // OnLogAdded.
        RefreshLog();
        return panel;
    }

    // Characters come from the plan and from the lines already on the log, so a character that
    // has left the plan can still be filtered on; the current selections are kept where possible.
    private void FillLogFilters()
    {
        // The current selections are read first so they can be put back after the item lists are
        // replaced below.
        var character = _logCharacter.SelectedValue as string;
        var round = _logRound.SelectedValue as string;
        var characters = new List<KeyValuePair<string, string>>
        {
            new("", Loc.Get("BoiLogAll"))
        };
        // Plan characters come first, in account order, with blank slots and duplicates dropped
        // and ids the coordinator can no longer resolve skipped; each is labelled nick (server).
        foreach (var id in _boi.Config.Accounts
            .SelectMany(a => a.CharacterIds)
            .Where(id => !string.IsNullOrEmpty(id)).Distinct())
        {
            if (_boi.Entry(id) is { } entry)
                characters.Add(new KeyValuePair<string, string>(id, $"{entry.Nick} ({entry.Server})"));
        }
        // Log-only characters follow: entries are grouped by id, the last entry of each group
        // gives the most recent nick and server, and an id is added only if it is not listed yet.
        foreach (var entry in _boi.Log.Entries.Where(e => e.CharacterId.Length > 0).GroupBy(e => e.CharacterId)
            .Select(g => g.Last()))
        {
            if (characters.All(c => c.Key != entry.CharacterId))
                characters.Add(new KeyValuePair<string, string>(entry.CharacterId, $"{entry.Nick} ({entry.Server})"));
        }
        var rounds = new List<KeyValuePair<string, string>> { new("", Loc.Get("BoiLogAll")) };
        // Rounds run up to the larger of the plan's round count and the highest round any log line
        // carries: 3 planned rounds and an old line from round 5 give All and 1 to 5.
        // DefaultIfEmpty(0) keeps Max from throwing on an empty log.
        var highestRound = Math.Max(_boi.RoundCount, _boi.Log.Entries.Select(e => e.Round).DefaultIfEmpty(0).Max());
        for (var r = 1; r <= highestRound; r++)
            rounds.Add(new KeyValuePair<string, string>(r.ToString(), Loc.Format("BoiRoundHeader", r)));

        _logCharacter.ItemsSource = characters;
        _logRound.ItemsSource = rounds;
        // A previous selection whose key is gone from the rebuilt list falls back to the empty
        // key, meaning All.
        _logCharacter.SelectedValue = characters.Any(c => c.Key == character) ? character : "";
        _logRound.SelectedValue = rounds.Any(r => r.Key == round) ? round : "";
    }

    private bool Matches(BoiLogEntry entry)
    {
        // A filter's empty key means no restriction, and a null SelectedValue is treated the same
        // way.
        var character = _logCharacter.SelectedValue as string ?? "";
        var level = _logLevel.SelectedValue as string ?? "";
        var round = _logRound.SelectedValue as string ?? "";
        // Debug lines are hidden whenever debug logging is off, even with the level filter set to
        // Debug.
        if (entry.Level == BoiLogLevel.Debug && !_boi.Config.DebugLog)
            return false;
        // Level and round are compared as strings against the filter keys; an entry with round 0
        // passes only under All, since the round list starts at 1.
        return (character.Length == 0 || entry.CharacterId == character) &&
               (level.Length == 0 || entry.Level.ToString() == level) &&
               (round.Length == 0 || entry.Round.ToString() == round);
    }

    /// <summary>
    /// Picks one of the shared level brushes; any other level takes the theme's TextBrush, looked
    /// up from this control's resources when the row is made.
    /// </summary>
    private LogRow ToRow(BoiLogEntry entry) => new()
    {
        Text = entry.ToString(),
        Brush = entry.Level switch
        {
            BoiLogLevel.Success => SuccessBrush,
            BoiLogLevel.Warning => WarningBrush,
            BoiLogLevel.Error => ErrorBrush,
            _ => (Brush)FindResource("TextBrush")
        }
    };

    /// <summary>One copy of the filtered log — a filter changed, the log was cleared or loaded.</summary>
    private void RefreshLog()
    {
        // Keeps log order and only the last MaxLogRows matches: with 7000 matching entries,
        // entries 2001 to 7000 are shown; the new collection is bound in place of the old one.
        _logRows = new ObservableCollection<LogRow>(
            _boi.Log.Entries.Where(Matches).TakeLast(MaxLogRows).Select(ToRow));
        _logList.ItemsSource = _logRows;
        ScrollToEnd();
    }

    /// <summary>One line got written: the filtered list only ever wants this one.</summary>
    private void OnLogAdded(BoiLogEntry entry)
    {
        // A character that logged nothing before isn't in the character filter yet.
        if (entry.CharacterId.Length > 0 &&
            _logCharacter.Items.Cast<KeyValuePair<string, string>>().All(c => c.Key != entry.CharacterId))
            FillLogFilters();
        // A line hidden by the filters is only left out of the view; it stays in the log, so a
        // later RefreshLog shows it if the filters change.
        if (!Matches(entry))
            return;
        _logRows.Add(ToRow(entry));
        // Trimming the oldest row keeps the list at MaxLogRows, the same window RefreshLog would
        // produce.
        if (_logRows.Count > MaxLogRows)
            _logRows.RemoveAt(0);
        ScrollToEnd();
    }

    private void ScrollToEnd()
    {
        // Brings the last row into view, but only with auto-scroll checked and at least one row
        // present.
        if (_logAutoScroll.IsChecked == true && _logRows.Count > 0)
            _logList.ScrollIntoView(_logRows[^1]);
    }

    private void ExportLog()
    {
        // The suggested file name carries the current date and time to the minute.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Text (*.txt)|*.txt",
            Title = Loc.Get("BoiLogExport"),
            FileName = $"BOI log {DateTime.Now:yyyy-MM-dd HH-mm}.txt"
        };
        if (dialog.ShowDialog(Host) != true)
            return;
        try
        {
            // Writes every log entry that passes the current filters, not just the last MaxLogRows
            // shown; any exception from Export is shown in a message box instead of propagating.
            _boi.Log.Export(dialog.FileName, _boi.Log.Entries.Where(Matches));
        }
        catch (Exception ex)
        {
            Dialogs.Message(Host, ex.Message, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The log lines, pre-brushed: the level colors are frozen once so the virtualized rows can all
    /// share them.
    /// </summary>
    private sealed class LogRow
    {
        public required string Text { get; init; }
        public required Brush Brush { get; init; }
    }

    // ── Progress ────────────────────────────────────────────────────────────

    /// <summary>
    /// One row of the whole schedule, one per character per round. A record, so rows compare by
    /// value and an unchanged row is left alone.
    /// </summary>
    private sealed record Row
    {
        /// <summary>
        /// Every cell is a display string, so value equality covers exactly what the grid shows.
        /// </summary>
        public required string Round { get; init; }
        public required string Account { get; init; }
        public required string Nick { get; init; }
        public required string Coin { get; init; }
        public required string Solo { get; init; }
        public required string Party { get; init; }
        public required string Connection { get; init; }
        public required string Battle { get; init; }
        public required string Stage { get; init; }
        public required string Note { get; init; }
    }

    /// <summary>The progress list's columns.</summary>
    private void BuildList()
    {
        var view = new GridView();
        // Each column shows one Row property through a plain binding, with a localized header and
        // a fixed width in device-independent pixels.
        void Column(string key, string path, double width) => view.Columns.Add(new GridViewColumn
        {
            Header = Loc.Get(key), Width = width, DisplayMemberBinding = new Binding(path)
        });

        Column("BoiColRound", nameof(Row.Round), 60);
        Column("BoiColAccount", nameof(Row.Account), 110);
        Column("ColNick", nameof(Row.Nick), 130);
        Column("BoiColCoin", nameof(Row.Coin), 60);
        Column("BoiColSolo", nameof(Row.Solo), 60);
        Column("BoiColParty", nameof(Row.Party), 60);
        Column("ColConnection", nameof(Row.Connection), 110);
        // Stage comes before Battle on screen although Row declares them the other way round; the
        // binding path, not property order, decides what a column shows.
        Column("BoiColStage", nameof(Row.Stage), 90);
        Column("BoiColBattle", nameof(Row.Battle), 200);
        Column("BoiColNote", nameof(Row.Note), 200);
        _list.View = view;
    }

    private void Refresh()
    {
        var progress = _boi.Progress;
        var (done, total) = _boi.Overall();
        var phase = Loc.Get("BoiPhase" + progress.Phase);
        var state = !progress.Running ? Loc.Get("BoiStateStopped")
            : progress.Paused ? Loc.Get("BoiStatePaused")
            : Loc.Get("BoiStateRunning");
        // Progress.Round is zero-based, so the first round reads as round 1 of RoundCount.
        _summary.Text = Loc.Format("BoiSummary", progress.Round + 1, _boi.RoundCount, phase, state);
        _detail.Text = Loc.Format("BoiOverall", done, total) + " · " + Loc.Get("BoiTown") + " " +
                       (string.IsNullOrEmpty(_boi.Config.TownName) ? "—" : _boi.Config.TownName);

        // Start and Reset only while stopped, Pause only while running unpaused, Resume only while
        // paused, Stop whenever running; the whole setup page is disabled during a run.
        _start.IsEnabled = !progress.Running;
        _pause.IsEnabled = progress.Running && !progress.Paused;
        _resume.IsEnabled = progress.Running && progress.Paused;
        _stop.IsEnabled = progress.Running;
        _reset.IsEnabled = !progress.Running;
        _setup.IsEnabled = !progress.Running;

        // Battle and Stage are shown only for characters the run currently works with; Connection
        // also for any character whose bot is running.
        var activeIds = _boi.ActiveCharacters().Select(e => e.Id).ToHashSet();

        var rows = new List<Row>();
        // One row per round per account: the account's character id at that round's index, skipped
        // when the account has no id there or the id no longer resolves, so an account with fewer
        // slots simply has fewer rows.
        for (var round = 0; round < _boi.RoundCount; round++)
        {
            foreach (var account in _boi.Config.Accounts)
            {
                var id = account.CharacterIds.ElementAtOrDefault(round);
                if (id == null || _boi.Entry(id) is not { } entry)
                    continue;
                var progressOfCharacter = _boi.ProgressOf(id);
                var runs = _boi.Config.RunsPerMode;
                // Round gets a ▶ while it is the round in progress and the phase is not Done. Solo
                // and Party show the count capped at RunsPerMode over RunsPerMode, with * when the
                // coordinator reports that mode used up: 5 runs with RunsPerMode 3 reads 3/3. Coin
                // is blank when no count is known.
                rows.Add(new Row
                {
                    Round = (round == progress.Round && progress.Phase != BoiPhase.Done ? "▶ " : "") + (round + 1).ToString(),
                    Account = account.Name,
                    Nick = entry.Nick,
                    Coin = _boi.ArenaCoinsOf(id)?.ToString() ?? string.Empty,
                    Solo = $"{Math.Min(_boi.SoloCount(id), runs)}/{runs}" + (_boi.SoloUsedUp(id) ? "*" : ""),
                    Party = $"{Math.Min(_boi.PartyCount(id), runs)}/{runs}" + (_boi.PartyUsedUp(id) ? "*" : ""),
                    Connection = activeIds.Contains(id) || _bots.Get(entry).IsRunning ? ConnectionText(entry) : string.Empty,
                    Battle = activeIds.Contains(id) ? BattleText(entry) : string.Empty,
                    Stage = activeIds.Contains(id) ? StageText(entry) : string.Empty,
                    Note = progressOfCharacter.Note
                });
            }
        }
        // Only what changed is replaced, so the list keeps its scroll position on every refresh.
        ListRows.Set(_list, rows);
    }

    // Read from the bot itself: closed, starting, unresponsive, logged into another character,
    // in game, loading, open or connecting.
    private string ConnectionText(CharacterEntry entry)
    {
        // The first check that matches wins, so order matters: an unresponsive session reads as
        // unresponsive even if its last status says in game, and a session in game as another
        // character never reads as simply in game.
        var session = _bots.Get(entry);
        var status = session.Status;
        if (!session.IsRunning)
            return Loc.Get("BoiConnClosed");
        if (!session.IsConnected || status == null)
            return Loc.Get("BoiConnStarting");
        if (session.IsUnresponsive)
            return Loc.Get("NoResponse");
        // The session is in game with a different character than the planned one.
        if (status.InGame && !string.IsNullOrEmpty(status.Character) &&
            !string.Equals(status.Character, entry.Nick, StringComparison.OrdinalIgnoreCase))
            return Loc.Format("BoiConnWrongCharacter", status.Character);
        // Reached only when the in-game name matches the planned nick, ignoring case, or is empty.
        if (status.InGame)
            return Loc.Get("BoiConnInGame");
        if (status.Loading)
            return Loc.Get("ConnLoading");
        // Not in game, not loading and not connecting counts as open; only a session still
        // connecting falls through to the last line.
        if (!status.Connecting)
            return Loc.Get("BoiConnOpen");
        return Loc.Get("BoiConnConnecting");
    }

    private string BattleText(CharacterEntry entry)
    {
        // Null when the bot has no status yet or reports no BOI state; the cell then stays blank.
        var state = _bots.Get(entry).Status?.Boi;
        if (state == null)
            return string.Empty;
        // The step label comes from a localized key built from the bot's state name, with Idle
        // used when that name is null.
        var text = Loc.Get("BoiStep" + (state.State ?? "Idle"));
        // The bot's last message, translated, follows the step name.
        if (!string.IsNullOrEmpty(state.Message))
            text += " · " + BoiText.Translate(state.Message);
        return text;
    }

    // The stage of the current run while inside the arena; between runs, the wait until the next one.
    private string StageText(CharacterEntry entry)
    {
        var state = _bots.Get(entry).Status?.Boi;
        if (state == null)
            return string.Empty;
        // Inside a run the stage is shown out of StageCount, with a negative stage shown as 0, so
        // stage 7 reads 7/20; outside, a positive NextRunIn goes through BoiNextRunIn and zero or
        // less leaves the cell blank.
        if (state.Inside)
            return $"{Math.Max(0, state.Stage)}/{StageCount}";
        return state.NextRunIn > 0 ? Loc.Format("BoiNextRunIn", state.NextRunIn) : string.Empty;
    }

    private const int StageCount = 20;

    // ── Setup ───────────────────────────────────────────────────────────────

    private void ResetSetupDefaults()
    {
        // Only an explicit Yes resets; any other answer leaves the config untouched.
        if (Dialogs.Message(Host, Loc.Get("BoiDefaultsConfirm"), MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The size and timing options only: the plan, accounts, groups and other choices stay.
        var defaults = new BoiConfig();
        // A fresh BoiConfig supplies the default values; only these eight fields are copied over,
        // and they are saved before the town is touched.
        _boi.Config.PartySize = defaults.PartySize;
        _boi.Config.RunGapSeconds = defaults.RunGapSeconds;
        _boi.Config.DailyResetEnabled = defaults.DailyResetEnabled;
        _boi.Config.DailyResetTime = defaults.DailyResetTime;
        _boi.Config.LostMinutes = defaults.LostMinutes;
        _boi.Config.LoginTimeoutMinutes = defaults.LoginTimeoutMinutes;
        _boi.Config.SoloTimeoutMinutes = defaults.SoloTimeoutMinutes;
        _boi.Config.PartyTimeoutMinutes = defaults.PartyTimeoutMinutes;
        _boi.Save();

        // The town list may not be loaded yet when the setup page has never been built, so ??=
        // loads it here if needed.
        _towns ??= _boi.LoadTowns(out _townsError);
        // The default town is the first whose name or code contains the text Donwhang, ignoring
        // case; when none matches, or the list failed to load, the user is warned and the saved
        // town stays as it was.
        if (_towns?.FirstOrDefault(t =>
                t.Name.Contains("Donwhang", StringComparison.OrdinalIgnoreCase) ||
                t.Code.Contains("Donwhang", StringComparison.OrdinalIgnoreCase)) is { } town)
            _boi.SetTown(town);
        else
            Dialogs.Message(Host, Loc.Get("BoiDefaultTownMissing"), MessageBoxButton.OK, MessageBoxImage.Warning);

        // Rebuilt so every control shows the reset values.
        BuildSetup();
    }

    private void BuildSetup()
    {
        // Guard for the constructor's call and for deferred rebuilds: nothing is built until the
        // setup tab has been opened.
        if (!_setupOpened)
            return;
        // Each build starts from an empty panel, so every control is recreated from the current
        // config and the handlers attached to old controls go with them.
        _setup.Children.Clear();
        _setup.Margin = new Thickness(4, 8, 4, 8);

        // The defaults button sits at the right, with the explanation taking the remaining width.
        var defaults = new Button
        {
            Content = Loc.Get("BoiDefaults"),
            Style = (Style)Application.Current.FindResource("PrimaryButton"),
            MinWidth = 90,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 0, 0, 0)
        };
        defaults.Click += (_, _) => ResetSetupDefaults();

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(defaults, Dock.Right);
        header.Children.Add(defaults);
        header.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiSetupHint"),
            TextWrapping = TextWrapping.Wrap
        });
        _setup.Children.Add(header);

        // Loaded on the first build; while LoadTowns keeps returning null, each rebuild tries
        // again.
        _towns ??= _boi.LoadTowns(out _townsError);

        var townRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        townRow.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiTown"), FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
        });
        // The saved town is matched by region and point, not by name; SelectedItem is set in the
        // initializer, before the SelectionChanged handler exists, so building the page does not
        // call SetTown.
        var townBox = new ComboBox
        {
            ItemsSource = _towns,
            MinWidth = 200,
            SelectedItem = _towns?.FirstOrDefault(t => t.Region == _boi.Config.TownRegion &&
                                                       t.Point == _boi.Config.TownPoint)
        };
        townBox.SelectionChanged += (_, _) =>
        {
            if (townBox.SelectedItem is ArenaTown town)
                _boi.SetTown(town);
        };
        townRow.Children.Add(townBox);
        _setup.Children.Add(townRow);
        townRow.ToolTip = Loc.Get("BoiTownHint");

        // Precedence: a load error first, then no saved town point, then a saved town missing from
        // the loaded list, named by its saved name; otherwise no note.
        var townNote = _townsError ?? (string.IsNullOrEmpty(_boi.Config.TownPoint)
            ? Loc.Get("BoiNoTown")
            : townBox.SelectedItem == null
                ? Loc.Format("BoiTownMissing", _boi.Config.TownName)
                : null);
        if (townNote != null)
            _setup.Children.Add(new TextBlock
            {
                Text = townNote, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
                Foreground = (Brush)FindResource("MutedBrush")
            });
        // Set after the optional note, so the town block ends with a 12-pixel gap whether or not a
        // note follows.
        townRow.Margin = new Thickness(0, 0, 0, 12);

        var highest = new CheckBox
        {
            Content = Loc.Get("BoiHighestSkills"),
            IsChecked = _boi.Config.UseHighestSkills,
            ToolTip = Loc.Get("BoiHighestSkillsHint")
        };
        // Both handlers read IsChecked, so the stored flag always matches the box.
        highest.Checked += (_, _) => { _boi.Config.UseHighestSkills = highest.IsChecked == true; _boi.Save(); };
        highest.Unchecked += (_, _) => { _boi.Config.UseHighestSkills = highest.IsChecked == true; _boi.Save(); };
        _setup.Children.Add(highest);

        BoolOption("BoiReturnToTraining", _boi.Config.ReturnToTraining, v => _boi.Config.ReturnToTraining = v);
        BoolOption("BoiRestartAfterReset", _boi.Config.RestartAfterDailyReset, v => _boi.Config.RestartAfterDailyReset = v);

        // The party size, from 1 to 8.
        var sizeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 12),
            ToolTip = Loc.Get("BoiPartySizeHint") };
        sizeRow.Children.Add(new TextBlock { Text = Loc.Get("BoiPartySize"), FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        // The saved size is clamped only for display: a stored 12 shows as 8 but stays 12 in the
        // config until a size is picked, because the selection is set before the handler is
        // attached.
        var sizeBox = new ComboBox
        {
            ItemsSource = Enumerable.Range(1, 8).ToList(),
            SelectedItem = Math.Clamp(_boi.Config.PartySize, 1, 8),
            MinWidth = 60
        };
        sizeBox.SelectionChanged += (_, _) =>
        {
            if (sizeBox.SelectedItem is int size)
            {
                _boi.Config.PartySize = size;
                _boi.Save();
            }
        };
        sizeRow.Children.Add(sizeBox);
        _setup.Children.Add(sizeRow);

        // The pause between runs, a whole number of seconds.
        var gapRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12),
            ToolTip = Loc.Get("BoiRunGapHint") };
        gapRow.Children.Add(new TextBlock { Text = Loc.Get("BoiRunGap"), FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        // Fixed choices in seconds; the saved value, clamped to 5..600, is added and the list
        // re-sorted when it is not one of them, so a stored 7 gives 7, 10, 15 … 300 with 7
        // selected, and a stored 900 shows as 600.
        var steps = new List<int> { 10, 15, 20, 30, 45, 60, 90, 120, 180, 300 };
        var currentGap = Math.Clamp(_boi.Config.RunGapSeconds, 5, 600);
        if (!steps.Contains(currentGap))
            steps.Add(currentGap);
        steps.Sort();
        var gapBox = new ComboBox { ItemsSource = steps, SelectedItem = currentGap, MinWidth = 70 };
        gapBox.SelectionChanged += (_, _) =>
        {
            if (gapBox.SelectedItem is int gap)
            {
                _boi.Config.RunGapSeconds = gap;
                _boi.Save();
            }
        };
        gapRow.Children.Add(gapBox);
        gapRow.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiRunGapUnit"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        });
        _setup.Children.Add(gapRow);

        // The daily reset: an on/off switch and the time of day it happens.
        var resetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8),
            ToolTip = Loc.Get("BoiDailyResetHint") };
        var resetCheck = new CheckBox
        {
            Content = Loc.Get("BoiDailyResetOption"),
            IsChecked = _boi.Config.DailyResetEnabled,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        var resetTime = new TextBox
        {
            Text = _boi.Config.DailyResetTime,
            Width = 60,
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = _boi.Config.DailyResetEnabled
        };
        // Checking enables the time box, unchecking disables it; both store the flag and save.
        resetCheck.Checked += (_, _) =>
        {
            _boi.Config.DailyResetEnabled = resetCheck.IsChecked == true;
            resetTime.IsEnabled = _boi.Config.DailyResetEnabled;
            _boi.Save();
        };
        resetCheck.Unchecked += (_, _) =>
        {
            _boi.Config.DailyResetEnabled = resetCheck.IsChecked == true;
            resetTime.IsEnabled = false;
            _boi.Save();
        };

        // Stores a parsed time as two-digit hours and minutes and saves; either way the box is
        // then reset to the stored text, so what is shown always matches the config.
        void CommitResetTime()
        {
            if (BoiCoordinator.ParseResetTime(resetTime.Text) is { } time)
            {
                _boi.Config.DailyResetTime = time.ToString(@"hh\:mm");
                _boi.Save();
            }
            resetTime.Text = _boi.Config.DailyResetTime;
        }
        // Committed on leaving the box or on Enter; an unparsable time falls back to the saved one.
        resetTime.LostFocus += (_, _) => CommitResetTime();
        resetTime.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                CommitResetTime();
        };

        resetRow.Children.Add(resetCheck);
        resetRow.Children.Add(InputFrame(resetTime));
        resetRow.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiDailyResetUnit"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        });
        _setup.Children.Add(resetRow);

        // Ranges in minutes: lost 1–60, login 1–60, solo 5–180, party 5–240; the last argument is
        // the row's bottom margin, widened to 8 and 12 to separate groups.
        MinuteOption("BoiLostMinutes", _boi.Config.LostMinutes, 1, 60, v => _boi.Config.LostMinutes = v, 8);
        MinuteOption("BoiLoginTimeout", _boi.Config.LoginTimeoutMinutes, 1, 60, v => _boi.Config.LoginTimeoutMinutes = v);
        MinuteOption("BoiSoloTimeout", _boi.Config.SoloTimeoutMinutes, 5, 180, v => _boi.Config.SoloTimeoutMinutes = v);
        MinuteOption("BoiPartyTimeout", _boi.Config.PartyTimeoutMinutes, 5, 240, v => _boi.Config.PartyTimeoutMinutes = v, 12);

        _setup.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiSelection"), FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        // One checkbox per group; an empty group name is shown as Ungrouped, with the member count
        // after it.
        foreach (var name in _boi.GroupNames())
        {
            var included = _boi.Config.Groups.Contains(name);
            var members = _boi.CharactersOf(name);
            var group = new CheckBox
            {
                Content = $"{(name.Length == 0 ? Loc.Get("Ungrouped") : name)}  ({members.Count})",
                IsChecked = included,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 2)
            };
            // The rebuild is posted to the dispatcher instead of run inline because it clears
            // _setup, which holds the checkbox whose handler is still running; posting lets the
            // handler return first, and the rebuild then shows or hides the group's members.
            group.Checked += (_, _) => { _boi.SetGroup(name, group.IsChecked == true); Dispatcher.BeginInvoke(BuildSetup); };
            group.Unchecked += (_, _) => { _boi.SetGroup(name, group.IsChecked == true); Dispatcher.BeginInvoke(BuildSetup); };
            _setup.Children.Add(group);

            // Members are listed only under included groups.
            if (!included)
                continue;
            // Every member of an included group, each of which can be left out on its own.
            var memberPanel = new WrapPanel { Margin = new Thickness(22, 0, 0, 4) };
            foreach (var member in members)
            {
                var box = new CheckBox
                {
                    Content = $"{member.Nick} ({member.Username})",
                    IsChecked = !_boi.Config.Excluded.Contains(member.Id),
                    Margin = new Thickness(0, 2, 16, 2),
                    MinWidth = 170
                };
                // A character without a username cannot be included, so its box is disabled with a
                // hint instead.
                if (string.IsNullOrWhiteSpace(member.Username))
                {
                    box.IsEnabled = false;
                    box.ToolTip = Loc.Get("BoiNoUsername");
                }
                box.Checked += (_, _) => { _boi.SetCharacter(member, box.IsChecked == true); Dispatcher.BeginInvoke(BuildSetup); };
                box.Unchecked += (_, _) => { _boi.SetCharacter(member, box.IsChecked == true); Dispatcher.BeginInvoke(BuildSetup); };
                memberPanel.Children.Add(box);
            }
            _setup.Children.Add(memberPanel);
        }

        var rounds = _boi.RoundCount;
        _setup.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiPlan"), FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 16, 0, 2)
        });
        _setup.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiPlanHint"), TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("MutedBrush")
        });
        // With no accounts the plan grid, the leader row and the training and profile sections are
        // all skipped.
        if (_boi.Config.Accounts.Count == 0)
        {
            _setup.Children.Add(new TextBlock { Text = Loc.Get("BoiNoAccounts"), Margin = new Thickness(0, 10, 0, 0) });
            return;
        }
        // Column 0, 140 wide, holds account names, followed by one 150-wide column per round; row
        // 0 holds the headers, then one row per account and a final leader row.
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        for (var r = 0; r < rounds; r++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        void PlaceCell(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
        PlaceCell(new TextBlock { Text = Loc.Get("BoiColAccount"), FontWeight = FontWeights.SemiBold },
            0, 0);
        for (var r = 0; r < rounds; r++)
            PlaceCell(new TextBlock { Text = Loc.Format("BoiRoundHeader", r + 1), FontWeight = FontWeights.SemiBold },
                0, r + 1);

        var nextRow = 1;
        foreach (var account in _boi.Config.Accounts)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            PlaceCell(new TextBlock { Text = account.Name, VerticalAlignment = VerticalAlignment.Center },
                nextRow, 0);
            // Each round's choices are the account's own planned characters, blanks and unresolved
            // ids dropped, so a round can only be switched among characters already in that
            // account's row.
            var members = account.CharacterIds.Where(id => !string.IsNullOrEmpty(id)).Select(_boi.Entry)
                .Where(e => e != null).Cast<CharacterEntry>().ToList();
            for (var r = 0; r < rounds; r++)
            {
                var index = r;
                // Null past the end of the account's ids, which leaves the box with no selection.
                var current = account.CharacterIds.ElementAtOrDefault(index);
                var box = new ComboBox
                {
                    ItemsSource = members,
                    DisplayMemberPath = nameof(CharacterEntry.Nick),
                    SelectedValuePath = nameof(CharacterEntry.Id),
                    SelectedValue = string.IsNullOrEmpty(current) ? null : current,
                    Margin = new Thickness(0, 3, 8, 3)
                };
                box.SelectionChanged += (_, _) =>
                {
                    // SelectedValue is cleared when ItemsSource is re-bound after a character's
                    // deletion — acting on that null would blank a round a user hasn't touched.
                    if (box.SelectedValue is not string character || character == account.CharacterIds.ElementAtOrDefault(index))
                        return;
                    // Picking the character the round already has is ignored as well; otherwise
                    // the round is set and the page rebuilt after the handler returns.
                    _boi.SetRound(account, index, character);
                    Dispatcher.BeginInvoke(BuildSetup);
                };
                PlaceCell(box, nextRow, r + 1);
            }
            nextRow++;
        }

        // Which account leads each round; missing entries default to the first account.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PlaceCell(new TextBlock { Text = Loc.Get("BoiLeader"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0) },
            nextRow, 0);
        // With 3 rounds and one stored leader, rounds 2 and 3 get the first account's key appended
        // here.
        while (_boi.Config.RoundLeaders.Count < rounds)
            _boi.Config.RoundLeaders.Add(_boi.Config.Accounts.FirstOrDefault()?.Key ?? string.Empty);
        // Every resolved character across all plan rows, used only to find nicks that occur more
        // than once.
        var planNicks = _boi.Config.Accounts.SelectMany(a => a.CharacterIds).Select(_boi.Entry)
            .Where(e => e != null).Cast<CharacterEntry>().ToList();
        string RoundDisplay(BoiAccount account, int round)
        {
            // A missing round id is looked up as the empty string, and an unresolved or nameless
            // character reads as the no-character label.
            var entry = _boi.Entry(account.CharacterIds.ElementAtOrDefault(round) ?? string.Empty);
            if (entry == null || string.IsNullOrWhiteSpace(entry.Nick))
                return Loc.Get("BoiLeaderNoCharacter");
            // Another character in the plan can share the nick; the server then tells them apart.
            var clash = planNicks.Any(e => e.Id != entry.Id &&
                string.Equals(e.Nick, entry.Nick, StringComparison.OrdinalIgnoreCase));
            return clash ? $"{entry.Nick} ({entry.Server})" : entry.Nick;
        }
        for (var r = 0; r < rounds; r++)
        {
            var index = r;
            // Choices list every account, labelled with the character it plays in this round; the
            // top margin of 13 lines the box up with the leader label, whose own top margin is 10,
            // plus the 3 each plan cell uses.
            var box = new ComboBox
            {
                ItemsSource = _boi.Config.Accounts
                    .Select(a => new KeyValuePair<string, string>(a.Key, RoundDisplay(a, index))).ToList(),
                DisplayMemberPath = nameof(KeyValuePair<string, string>.Value),
                SelectedValuePath = nameof(KeyValuePair<string, string>.Key),
                SelectedValue = _boi.Config.RoundLeaders[index],
                Margin = new Thickness(0, 13, 8, 3)
            };
            box.SelectionChanged += (_, _) =>
            {
                // A cleared selection stores an empty key rather than null.
                _boi.Config.RoundLeaders[index] = box.SelectedValue as string ?? string.Empty;
                _boi.Save();
            };
            PlaceCell(box, nextRow, r + 1);
        }
        _setup.Children.Add(grid);
        // Training comes before profiles on the page.
        BuildTrainingSetup();
        BuildProfileSetup();
    }

    /// <summary>
    /// The battle profile each planned character fights with, picked by its display name.
    /// </summary>
    private void BuildProfileSetup()
    {
        _setup.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiProfilesTitle"), FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 18, 0, 2)
        });
        _setup.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiProfilesHint"), TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("MutedBrush")
        });
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        // Every character the plan uses, once each.
        var planned = _boi.Config.Accounts.SelectMany(a => a.CharacterIds).Distinct()
            .Select(_boi.Entry).Where(e => e != null).Cast<CharacterEntry>().ToList();
        var row = 0;
        // One row per planned character: nick and username, then a box whose values are profile
        // keys and whose labels come from BotProfileStore for the character's storage key.
        foreach (var entry in planned)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new TextBlock
                { Text = entry.Nick + " (" + entry.Username + ")", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(name, row);
            grid.Children.Add(name);
            var box = new ComboBox
            {
                ItemsSource = AutomationProfiles.ProfilesOf(entry).Select(p => new KeyValuePair<string, string>(
                    p, BotProfileStore.DisplayName(entry.StorageKey, p))).ToList(),
                DisplayMemberPath = nameof(KeyValuePair<string, string>.Value),
                SelectedValuePath = nameof(KeyValuePair<string, string>.Key),
                SelectedValue = _boi.BoiProfile(entry),
                Margin = new Thickness(0, 3, 8, 3)
            };
            // A cleared selection passes null to SetBoiProfile.
            box.SelectionChanged += (_, _) => _boi.SetBoiProfile(entry, box.SelectedValue as string);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            grid.Children.Add(box);
            row++;
        }
        _setup.Children.Add(grid);
    }

    private void BuildTrainingSetup()
    {
        _setup.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiTrainingTitle"), FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 18, 0, 2)
        });
        _setup.Children.Add(new TextBlock
        {
            Text = Loc.Get("BoiTrainingHint"), TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("MutedBrush")
        });
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        // Account, character, profile and state columns, in that order.
        foreach (var width in new[] { 140, 180, 200, 160 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        void PlaceCell(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
        PlaceCell(new TextBlock { Text = Loc.Get("BoiColAccount"), FontWeight = FontWeights.SemiBold }, 0, 0);
        PlaceCell(new TextBlock { Text = Loc.Get("BoiTrainingCharacter"), FontWeight = FontWeights.SemiBold }, 0, 1);
        PlaceCell(new TextBlock { Text = Loc.Get("BoiTrainingProfile"), FontWeight = FontWeights.SemiBold }, 0, 2);
        PlaceCell(new TextBlock { Text = Loc.Get("BoiTrainingState"), FontWeight = FontWeights.SemiBold }, 0, 3);
        var row = 1;
        foreach (var account in _boi.Config.Accounts)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            PlaceCell(new TextBlock { Text = account.Name, VerticalAlignment = VerticalAlignment.Center }, row, 0);
            // The account's saved training choice may be null; the character box then starts with
            // no selection.
            var training = _boi.TrainingOf(account.Key);
            var members = _boi.AccountEntries(account.Key);
            var character = new ComboBox
            {
                ItemsSource = members,
                DisplayMemberPath = nameof(CharacterEntry.Nick),
                SelectedValuePath = nameof(CharacterEntry.Id),
                SelectedValue = training?.CharacterId,
                Margin = new Thickness(0, 3, 8, 3)
            };
            var profile = new ComboBox
            {
                DisplayMemberPath = nameof(KeyValuePair<string, string>.Value),
                SelectedValuePath = nameof(KeyValuePair<string, string>.Key),
                Margin = new Thickness(0, 3, 8, 3)
            };
            // Refills the profile choices for the selected character, or empties them when none is
            // selected, then selects the given profile key.
            void FillProfiles(string? selected)
            {
                var entry = character.SelectedItem as CharacterEntry;
                profile.ItemsSource = entry == null ? new List<KeyValuePair<string, string>>() : _boi.ProfilesOf(entry)
                    .Select(p => new KeyValuePair<string, string>(p,
                        BotProfileStore.DisplayName(entry.StorageKey, p))).ToList();
                profile.SelectedValue = selected;
            }
            var initial = character.SelectedItem as CharacterEntry;
            // With no resolvable character the saved profile key is used as is; otherwise
            // TrainingProfile derives it from the saved choice and the character. This runs before
            // the handlers are attached, so it stores nothing.
            FillProfiles(initial == null ? training?.Profile : BoiCoordinator.TrainingProfile(training, initial));
            character.SelectionChanged += (_, _) =>
            {
                var entry = character.SelectedItem as CharacterEntry;
                // A newly picked character starts from its own training profile.
                var saved = entry == null ? null : BoiCoordinator.TrainingProfile(null, entry);
                FillProfiles(saved);
                // The new character and whatever profile ended up selected are stored together.
                _boi.SetTraining(account.Key, entry?.Id, profile.SelectedValue as string);
            };
            profile.SelectionChanged += (_, _) => _boi.SetTraining(
                account.Key, (character.SelectedItem as CharacterEntry)?.Id, profile.SelectedValue as string);
            PlaceCell(character, row, 1);
            PlaceCell(profile, row, 2);
            // A localized label keyed by BoiAccountState plus the coordinator's state for the
            // account.
            PlaceCell(new TextBlock
            {
                Text = Loc.Get("BoiAccountState" + _boi.StateOf(account.Key)), VerticalAlignment = VerticalAlignment.Center
            }, row, 3);
            row++;
        }
        _setup.Children.Add(grid);
    }

    // ── Small controls ──────────────────────────────────────────────────────

    /// <summary>
    /// A single-line edit box framed by a border that switches to the theme's accent brush while
    /// the pointer is over it, so the box is visible as an input before it is clicked.
    /// </summary>
    internal static Border InputFrame(TextBox box)
    {
        // The box's own frame gives way to the wrapping border.
        box.BorderThickness = new Thickness(0);
        box.Background = Brushes.Transparent;
        box.Padding = new Thickness(4, 2, 4, 2);
        box.VerticalContentAlignment = VerticalAlignment.Center;

        var frame = new Border
        {
            Child = box,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            MinHeight = 24,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Resource references instead of looked-up values, so a theme change restyles the frame
        // live; the hover handlers re-point the same property at AccentBrush and back.
        frame.SetResourceReference(Border.BackgroundProperty, "InputBrush");
        frame.SetResourceReference(Border.BorderBrushProperty, "InputBorderBrush");
        frame.MouseEnter += (_, _) => frame.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        frame.MouseLeave += (_, _) => frame.SetResourceReference(Border.BorderBrushProperty, "InputBorderBrush");
        return frame;
    }

    private void BoolOption(string key, bool value, Action<bool> set)
    {
        // Label and tooltip come from the key, the tooltip from the key plus Hint; every toggle
        // stores the new value through set and saves.
        var box = new CheckBox { Content = Loc.Get(key), IsChecked = value, ToolTip = Loc.Get(key + "Hint"),
            Margin = new Thickness(0, 6, 0, 0) };
        box.Checked += (_, _) => { set(box.IsChecked == true); _boi.Save(); };
        box.Unchecked += (_, _) => { set(box.IsChecked == true); _boi.Save(); };
        _setup.Children.Add(box);
    }

    /// <summary>
    /// bottom is the row's lower margin; min and max bound every committed value.
    /// </summary>
    private void MinuteOption(string key, int value, int min, int max, Action<int> set, double bottom = 4)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, bottom),
            ToolTip = Loc.Get(key + "Hint") };
        row.Children.Add(new TextBlock { Text = Loc.Get(key), FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        var box = new TextBox { Text = value.ToString(), Width = 50, VerticalAlignment = VerticalAlignment.Center };
        // value is captured by the closure and updated on each commit, so it holds the last
        // accepted number: with range 1..60, typing 90 stores 60, and text that is not a number
        // puts the previous value back without saving.
        void Commit()
        {
            if (int.TryParse(box.Text.Trim(), out var parsed))
            {
                // An out-of-range value is coerced into the option's range rather than rejected.
                value = Math.Clamp(parsed, min, max);
                set(value);
                _boi.Save();
            }
            box.Text = value.ToString();
        }
        // Committed and saved on leaving the box or on Enter.
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                Commit();
        };
        row.Children.Add(InputFrame(box));
        row.Children.Add(new TextBlock { Text = Loc.Get("BoiMinutesUnit"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0) });
        _setup.Children.Add(row);
    }
}
