/*
 * Shows the Styria Clash automation in three tabs: a progress list of the chosen characters with
 * score and Start/Stop, the log, and a setup page that writes straight into the coordinator's
 * config. Refresh is the one place the progress view is filled; it runs on the coordinator's
 * Changed event, on a one-second timer, and once at construction. The setup page is built only
 * after its tab is first opened, and Refresh rebuilds it whenever the day's lock state flips. Each
 * setup control saves through _styria.Save as soon as it changes. Detach undoes the timer and the
 * event subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;
using CalviVik.Manager.ViewModels;

namespace CalviVik.Manager;

/// <summary>Styria Clash — the characters' day, the scores, the schedule setup and the log.</summary>
internal sealed class StyriaWindow : UserControl
{
    private readonly StyriaCoordinator _styria;
    private readonly BotManager _bots;
    /// <summary>
    /// Called on every build of the character picker, so the choices follow the current character
    /// list rather than a snapshot.
    /// </summary>
    private readonly Func<IEnumerable<CharacterEntry>> _entries;
    private readonly Func<IEnumerable<string>> _groups;

    private readonly TextBlock _summary = new()
    {
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 8)
    };
    private readonly TextBlock _detail = new() { Margin = new Thickness(0, 0, 0, 4) };
    private readonly TextBlock _score = new() { Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// Filled by Refresh through ListRows.Set with Row records; the columns come from BuildList.
    /// </summary>
    private readonly ListView _list = new()
    {
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent
    };
    /// <summary>
    /// The setup tab's panel; BuildSetup clears and refills it, and the SetupPage helpers append to
    /// it.
    /// </summary>
    private readonly StackPanel _setup = new();
    private readonly SetupPage _page;
    private readonly TextBlock _locked = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4, 8, 4, 0)
    };
    private readonly Button _start, _stop;
    private readonly AutomationLogView<StyriaLogEntry> _log;

    // The town list needs the game data; loaded once, on the first visit to the setup tab.
    private List<ArenaTown>? _towns;
    /// <summary>
    /// The error text from the last LoadTowns call; BuildTown shows it in place of the other town
    /// notes.
    /// </summary>
    private string? _townsError;

    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Stays false until the setup tab is first opened, so neither BuildSetup nor Refresh's lock
    /// check builds the page earlier.
    /// </summary>
    private bool _setupOpened;
    /// <summary>Whether the setup page was last built locked; the profile table is rebuilt when this changes.</summary>
    private bool _setupLocked;

    /// <summary>
    /// Assumes the control is inside a window, so it is used only from handlers that run while the
    /// control is shown.
    /// </summary>
    private Window Host => Window.GetWindow(this)!;

    public StyriaWindow(StyriaCoordinator styria, BotManager bots, Func<IEnumerable<CharacterEntry>> entries,
        Func<IEnumerable<string>> groups)
    {
        _styria = styria;
        _bots = bots;
        _entries = entries;
        _groups = groups;
        // Every row added through _page lands in _setup and saves the whole coordinator config on
        // each change.
        _page = new SetupPage(_setup, _styria.Save);

        // Start says why it refused; Stop asks first.
        _start = BoiWindow.MakeButton("StyStart", primary: true, () =>
        {
            // Start returns a refusal text, or null when it started.
            if (_styria.Start() is { } error)
                Dialogs.Message(Host, error, MessageBoxButton.OK, MessageBoxImage.Warning);
        });
        _stop = BoiWindow.MakeButton("StyStop", primary: false, () =>
        {
            if (Dialogs.Message(Host, Loc.Get("StyStopConfirm"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                _styria.Stop();
        });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        buttons.Children.Add(_start);
        buttons.Children.Add(_stop);

        // The columns must exist before the first Refresh gives the list its rows.
        BuildList();
        // Every nick of the chosen characters and of the log lines, so a character no longer
        // chosen can still be filtered on.
        _log = new AutomationLogView<StyriaLogEntry>(_styria.Log,
            () => _styria.Characters().Select(e => e.Nick).Concat(_styria.Log.Entries.Select(e => e.Nick))
                .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            "StyLogClearConfirm", () => Host);

        // The last callback runs on the setup tab's first opening only; it sets _setupOpened
        // before BuildSetup, which otherwise returns at once.
        Content = SetupPage.Frame("Sty", [_summary, buttons, _detail, _score], _list, _log.Element, _log.UpdateCharacters, _locked, _setup, () =>
        {
            _setupOpened = true;
            BuildSetup();
        });

        _styria.Changed += Refresh;
        // The bots' statuses and the time left change without Changed; a refresh every second
        // follows them.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal,
            (_, _) => Refresh(), Dispatcher);
        _timer.Start();
        // Fills every text at once instead of leaving them blank until the first timer tick.
        Refresh();
    }

    /// <summary>Called when the tab closes.</summary>
    public void Detach()
    {
        // Without these, the timer and the coordinator's event would keep calling Refresh on a
        // control that is no longer shown.
        _timer.Stop();
        _styria.Changed -= Refresh;
        _log.Detach();
    }

    // ── Progress ────────────────────────────────────────────────────────────

    /// <summary>
    /// One chosen character. A record, so rows compare by value and an unchanged row is left alone.
    /// </summary>
    private sealed record Row
    {
        public required string Character { get; init; }
        public required string Account { get; init; }
        public required string Styria { get; init; }
        public required string Bot { get; init; }
        public required string JobSuit { get; init; }
    }

    private void BuildList()
    {
        var view = new GridView();
        // Binds each column to a Row property by name; nameof keeps the binding paths in step with
        // the record.
        void Column(string key, string path, double width) => view.Columns.Add(new GridViewColumn
        {
            Header = Loc.Get(key), Width = width, DisplayMemberBinding = new Binding(path)
        });

        Column("StyColCharacter", nameof(Row.Character), 140);
        Column("StyColAccount", nameof(Row.Account), 120);
        Column("StyColStyria", nameof(Row.Styria), 260);
        Column("StyColBot", nameof(Row.Bot), 130);
        Column("StyColJobSuit", nameof(Row.JobSuit), 120);
        _list.View = view;
    }

    /// <summary>Today's Styria is under way: its settings are being read.</summary>
    private bool DayRunning => _styria.Progress.Running &&
                               _styria.Progress.Phase is not (StyriaPhase.Idle or StyriaPhase.Done);

    private void Refresh()
    {
        var running = _styria.Progress.Running;
        _summary.Text = Loc.Get(running ? "StyStatusRunning" : "StyStatusIdle");
        // The detail line is cleared when idle, so a stale status from the last run does not
        // linger.
        _detail.Text = running ? _styria.StatusText : string.Empty;

        // The last score, with the time left while a battle reports one.
        var score = _styria.Progress.Score;
        var parts = new List<string>();
        if (score != null)
        {
            parts.Add(Loc.Format("StyScoreHunter", score.Hunter));
            parts.Add(Loc.Format("StyScoreThief", score.Thief));
        }
        // A negative value means no time is reported. Worked example: 125 seconds gives 125 / 60 =
        // 2 and 125 % 60 = 5, shown as "2:05".
        if (_styria.RemainingSeconds >= 0)
            parts.Add(Loc.Format("StyScoreRemaining", $"{_styria.RemainingSeconds / 60}:{_styria.RemainingSeconds % 60:00}"));
        _score.Text = string.Join("   ", parts);
        // With no score and no time left the line collapses, leaving no blank gap under the
        // header.
        _score.Visibility = parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        _start.IsEnabled = !running;
        _stop.IsEnabled = running;
        // The lock is narrower than Running: a started coordinator whose phase is Idle or Done
        // still allows edits.
        _setup.IsEnabled = !DayRunning;
        _locked.Visibility = DayRunning ? Visibility.Visible : Visibility.Collapsed;
        // The profile table takes the lock state only when it is built, so a flip needs a rebuild.
        // When a day starts, DayRunning becomes true while _setupLocked is still false, so the
        // page is rebuilt once; later ticks find them equal and skip it.
        if (_setupOpened && _setupLocked != DayRunning)
            BuildSetup();

        var rows = new List<Row>();
        foreach (var entry in _styria.Characters())
        {
            var state = _styria.StateOf(entry);
            // A character with no state yet gets an empty Styria column; a note, when there is
            // one, is appended after " · ".
            var styria = state == null ? string.Empty : Loc.Get("StyChar" + state.State);
            if (state != null && !string.IsNullOrEmpty(state.Note))
                styria += " · " + state.Note;
            // A running bot shows its connection text; any other shows the closed text.
            var bot = _bots.Get(entry);
            rows.Add(new Row
            {
                Character = entry.Nick,
                Account = entry.Username,
                Styria = styria,
                Bot = bot.IsRunning ? new CharacterViewModel(bot).ConnectionText : Loc.Get("BotClosed"),
                JobSuit = JobSuitText(entry)
            });
        }
        // Only what changed is replaced, so the list keeps its scroll position on every refresh.
        ListRows.Set(_list, rows);
    }

    /// <summary>The job suit as the bot reports it in game, else as it was last seen.</summary>
    private string JobSuitText(CharacterEntry entry)
    {
        var bot = _bots.Get(entry);
        // The live suit is trusted only while the bot is connected and in game; otherwise the last
        // recorded suit is shown, and an empty text when neither exists.
        var suit = bot.IsConnected && bot.Status?.InGame == true ? bot.Status.Styria?.JobSuit : null;
        if (string.IsNullOrEmpty(suit))
            suit = _styria.LastJobSuit(entry)?.State;
        return string.IsNullOrEmpty(suit) ? string.Empty : Loc.Get("StySuit" + suit);
    }

    // ── Setup ───────────────────────────────────────────────────────────────

    private StyriaConfig Config => _styria.Config;

    private void ResetSetupDefaults()
    {
        // Anything but Yes leaves the config untouched.
        if (Dialogs.Message(Host, Loc.Get("StyDefaultsConfirm"), MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The characters, their profiles, the group and the detailed log stay.
        var defaults = new StyriaConfig();
        // Only these scheduling fields come from a fresh config; the new object is otherwise
        // discarded.
        Config.Days = defaults.Days;
        Config.PrepareTime = defaults.PrepareTime;
        Config.RegisterTime = defaults.RegisterTime;
        Config.BattleTime = defaults.BattleTime;
        Config.EnterWaitMinutes = defaults.EnterWaitMinutes;
        Config.RegisterTries = defaults.RegisterTries;
        Config.RegisterIntervalSeconds = defaults.RegisterIntervalSeconds;
        Config.After = defaults.After;
        Config.ReopenSwitchedOut = defaults.ReopenSwitchedOut;
        Config.UnequipSuit = defaults.UnequipSuit;
        Config.Busy = defaults.Busy;
        Config.NotEntered = defaults.NotEntered;
        _styria.Save();

        // An empty or missing list is loaded again, so a reset can still find a town that an
        // earlier load could not.
        if (_towns is not { Count: > 0 })
            _towns = _styria.LoadTowns(out _townsError);
        // The default town is the first whose name or code contains "Donwhang", ignoring case;
        // when none matches, the saved town stays and a warning explains why.
        if (_towns.FirstOrDefault(t =>
                t.Name.Contains("Donwhang", StringComparison.OrdinalIgnoreCase) ||
                t.Code.Contains("Donwhang", StringComparison.OrdinalIgnoreCase)) is { } town)
            _styria.SetTown(town);
        else
            Dialogs.Message(Host, Loc.Get("BoiDefaultTownMissing"), MessageBoxButton.OK, MessageBoxImage.Warning);

        // The controls hold the values they were built with, so they are rebuilt to show the reset
        // ones.
        BuildSetup();
    }

    private void BuildSetup()
    {
        if (!_setupOpened)
            return;
        // Clearing first keeps each build from adding a second copy of the page.
        _setup.Children.Clear();
        _setup.Margin = new Thickness(4, 8, 4, 8);
        // Recorded for Refresh's comparison and passed to the profile table at the end of this
        // build.
        _setupLocked = DayRunning;

        // The defaults button sits at the right, with the explanation taking the remaining width.
        var defaults = BoiWindow.MakeButton("BoiDefaults", primary: true, ResetSetupDefaults);
        defaults.VerticalAlignment = VerticalAlignment.Top;
        defaults.Margin = new Thickness(12, 0, 0, 0);
        var header = new DockPanel();
        DockPanel.SetDock(defaults, Dock.Right);
        header.Children.Add(defaults);
        header.Children.Add(new TextBlock { Text = Loc.Get("StySetupHint"), TextWrapping = TextWrapping.Wrap });
        _setup.Children.Add(header);

        BuildCharacters();
        BuildTown();

        _page.Heading("StyDays");
        var days = new WrapPanel();
        // Monday first, as the game's week.
        foreach (var day in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
                     DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday })
        {
            var box = new CheckBox
            {
                Content = Loc.Get("StyDay" + day), IsChecked = Config.Days.Contains(day),
                Margin = new Thickness(0, 2, 16, 2)
            };
            void Set()
            {
                // Removing before adding keeps at most one entry per day however often the box is
                // toggled.
                Config.Days.RemoveAll(x => x == day);
                if (box.IsChecked == true)
                    Config.Days.Add(day);
                _styria.Save();
            }
            box.Checked += (_, _) => Set();
            box.Unchecked += (_, _) => Set();
            days.Children.Add(box);
        }
        _setup.Children.Add(days);

        _page.Heading("StyTimes");
        _page.Muted(Loc.Get("StyTurkishTime"));
        Time("StyPrepareTime", Config.PrepareTime, v => Config.PrepareTime = v);
        Time("StyRegisterTime", Config.RegisterTime, v => Config.RegisterTime = v);
        Time("StyBattleTime", Config.BattleTime, v => Config.BattleTime = v);
        // Number clamps typed values into 0 to 60 instead of rejecting them.
        _page.Number("StyEnterWait", Config.EnterWaitMinutes, 0, 60, "StyMinutes", v => Config.EnterWaitMinutes = v);

        // The coordinator sends 1 to 20 tries, 5 to 600 seconds apart.
        _page.Heading("StyRegistration");
        // Out-of-range input is clamped and the box then shows the clamped value: 25 tries becomes
        // 20, and an interval of 700 seconds becomes 600.
        _page.Number("StyRegisterTries", Config.RegisterTries, 1, 20, null, v => Config.RegisterTries = v);
        _page.Number("StyRegisterInterval", Config.RegisterIntervalSeconds, 5, 600, "HwtSeconds",
            v => Config.RegisterIntervalSeconds = v);

        _page.Heading("StyAfter");
        // The radio button matching the saved value starts checked; picking another sets
        // Config.After and saves.
        _page.Choice(Config.After, v => Config.After = v,
            ("StyAfterTraining", StyriaAfter.Training),
            ("StyAfterLogout", StyriaAfter.Logout),
            ("StyAfterTown", StyriaAfter.Town));
        _page.Check("StyUnequip", Config.UnequipSuit, v => Config.UnequipSuit = v, "StyUnequipHint");
        _page.Check("StyReopen", Config.ReopenSwitchedOut, v => Config.ReopenSwitchedOut = v, "StyReopenHint");

        _page.Heading("StyBusy");
        _page.Choice(Config.Busy, v => Config.Busy = v,
            ("StyBusySkipCharacters", StyriaBusy.SkipCharacters),
            ("StyBusySkipDay", StyriaBusy.SkipDay));

        _page.Heading("StyNotEntered");
        _page.Choice(Config.NotEntered, v => Config.NotEntered = v,
            ("StyNotEnteredWaitOthers", StyriaNotEntered.WaitOthers),
            ("StyNotEnteredImmediately", StyriaNotEntered.Immediately));

        // The larger top margin separates this box from the choice group above it.
        _page.Check("StyDebug", Config.DebugLog, v => Config.DebugLog = v, top: 16);

        _page.Heading("ProfTitle");
        // The profile table has one column for the Styria profile and one for the training
        // profile; a choice is recorded per character in its list and saved at once, and the table
        // is read-only while _setupLocked is true.
        _setup.Children.Add(ProfileTableView.Build(_styria.Characters(), "ProfColStyria",
            _styria.StyriaProfile, (entry, profile) => { AutomationProfiles.Choose(Config.Profiles, entry, profile); _styria.Save(); },
            _styria.TrainingProfile, (entry, profile) => { AutomationProfiles.Choose(Config.TrainingProfiles, entry, profile); _styria.Save(); },
            _setupLocked));
    }

    /// <summary>
    /// The group whose characters are offered and the characters chosen from it, one per account.
    /// </summary>
    private void BuildCharacters()
    {
        _page.Heading("StyCharacters");
        // A null group is passed as the empty string, which the picker treats as the characters in
        // no group. Rebuilds are queued through the dispatcher, so the page is not cleared while
        // the check box or combo box that raised the event is still running its handler.
        _page.Characters(Config.Group ?? string.Empty, g => Config.Group = g, _groups(), _styria.Characters(), _entries(),
            Config.CharacterIds, character =>
            {
                // A character is refused when another chosen character shares its account key,
                // compared ignoring case; the message names that other character.
                var key = BoiCoordinator.AccountKey(character);
                return _styria.Characters().FirstOrDefault(c => c.Id != character.Id &&
                        string.Equals(BoiCoordinator.AccountKey(c), key, StringComparison.OrdinalIgnoreCase)) is { } other
                    ? Loc.Format("StySameAccount", other.Nick, character.Username)
                    : null;
            }, () => Dispatcher.BeginInvoke(BuildSetup));
    }

    private void BuildTown()
    {
        _page.Heading("StyTown");
        // Loaded once; an empty list (no character yet, no game data) is tried again on the next build.
        if (_towns is not { Count: > 0 })
            _towns = _styria.LoadTowns(out _townsError);
        // The combo box lists the loaded towns and preselects the one whose region and point match
        // the saved ones.
        var row = _page.LabelRow("StyTownLabel");
        // SelectedItem is set before SelectionChanged is attached, so showing the saved town
        // neither calls SetTown nor saves.
        var townBox = new ComboBox
        {
            ItemsSource = _towns,
            MinWidth = 200,
            SelectedItem = _towns.FirstOrDefault(t => t.Region == Config.TownRegion && t.Point == Config.TownPoint)
        };
        // Only a pick made by the user reaches this handler, since the saved town was selected
        // before it was attached.
        townBox.SelectionChanged += (_, _) =>
        {
            if (townBox.SelectedItem is ArenaTown town)
                _styria.SetTown(town);
        };
        row.Children.Add(townBox);

        // A load error, then no town chosen, then a chosen town that is not in the loaded list.
        var note = _townsError ?? (string.IsNullOrEmpty(Config.TownPoint)
            ? Loc.Get("StyErrNoTown")
            : townBox.SelectedItem == null
                ? Loc.Format("BoiTownMissing", Config.TownName)
                : null);
        // The note is shown muted under the town row; with none of the three cases it is left out.
        if (note != null)
            _page.Muted(note);
    }

    /// <summary>A time of day, kept as hh:mm.</summary>
    private void Time(string key, string value, Action<string> set) =>
        _page.Field(key, value, 60, text =>
        {
            // Text that TryTime rejects gives null, and the field reverts to the saved time.
            if (!StyriaCoordinator.TryTime(text, out var time))
                return null;
            // Stored in one fixed form whatever was typed; a time of 7 hours 5 minutes is kept as
            // "07:05".
            var normalized = time.ToString(@"hh\:mm");
            set(normalized);
            return normalized;
        });
}
