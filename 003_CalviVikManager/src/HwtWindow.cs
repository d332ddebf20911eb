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

/// <summary>Holy Water Temple — the party's progress, the setup and the log.</summary>
internal sealed class HwtWindow : UserControl
{
    private const int MaxParty = 8;

    private readonly HwtCoordinator _hwt;
    private readonly BotManager _bots;
    private readonly Func<IEnumerable<CharacterEntry>> _entries;
    private readonly Func<IEnumerable<string>> _groups;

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
    private readonly SetupPage _page;
    private readonly TextBlock _locked = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(4, 8, 4, 0)
    };
    private readonly Button _start, _stop, _reset;
    private readonly AutomationLogView<HwtLogEntry> _log;

    private readonly DispatcherTimer _timer;
    private bool _setupOpened;
    /// <summary>Whether the setup page was last built locked; the profile table is rebuilt when this changes.</summary>
    private bool _setupLocked;

    /// <summary>
    /// The window hosting this control owns the dialogs.
    /// </summary>
    private Window Host => Window.GetWindow(this)!;

    public HwtWindow(HwtCoordinator hwt, BotManager bots, Func<IEnumerable<CharacterEntry>> entries,
        Func<IEnumerable<string>> groups)
    {
        _hwt = hwt;
        _bots = bots;
        _entries = entries;
        _groups = groups;
        _page = new SetupPage(_setup, _hwt.Save);

        // Start says why it refused; Stop and Reset ask first.
        _start = BoiWindow.MakeButton("HwtStart", primary: true, () =>
        {
            if (_hwt.Start() is { } error)
                Dialogs.Message(Host, error, MessageBoxButton.OK, MessageBoxImage.Warning);
            Refresh();
        });
        _stop = BoiWindow.MakeButton("HwtStop", primary: false, () =>
        {
            if (Dialogs.Message(Host, Loc.Get("HwtStopConfirm"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                _hwt.Stop();
        });
        _reset = BoiWindow.MakeButton("HwtReset", primary: false, () =>
        {
            if (Dialogs.Message(Host, Loc.Get("HwtResetConfirm"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                _hwt.ResetCounts();
        });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var button in new[] { _start, _stop, _reset })
            buttons.Children.Add(button);

        BuildList();
        // Every nick of the party and of the log lines, so a character that left the party can
        // still be filtered on.
        _log = new AutomationLogView<HwtLogEntry>(_hwt.Log,
            () => _hwt.Party().Select(e => e.Nick).Concat(_hwt.Log.Entries.Select(e => e.Nick))
                .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            "HwtLogClearConfirm", () => Host);

        Content = SetupPage.Frame("Hwt", [_summary, buttons, _detail], _list, _log.Element, _log.UpdateCharacters, _locked, _setup, () =>
        {
            _setupOpened = true;
            BuildSetup();
        });

        _hwt.Changed += Refresh;
        // The counts, states and premium come from the bots' statuses, which change without
        // Changed; a refresh every second follows them.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal,
            (_, _) => Refresh(), Dispatcher);
        _timer.Start();
        Refresh();
    }

    /// <summary>Called when the tab closes.</summary>
    public void Detach()
    {
        _timer.Stop();
        _hwt.Changed -= Refresh;
        _log.Detach();
    }

    // ── Progress ────────────────────────────────────────────────────────────

    /// <summary>
    /// One party member. A record, so rows compare by value and an unchanged row is left alone.
    /// </summary>
    private sealed record Row
    {
        public required string Character { get; init; }
        public required string Role { get; init; }
        public required string Premium { get; init; }
        public required string Floor1 { get; init; }
        public required string Floor2 { get; init; }
        public required string Floor3 { get; init; }
        public required string State { get; init; }
    }

    private void BuildList()
    {
        var view = new GridView();
        void Column(string key, string path, double width) => view.Columns.Add(new GridViewColumn
        {
            Header = Loc.Get(key), Width = width, DisplayMemberBinding = new Binding(path)
        });

        Column("HwtColCharacter", nameof(Row.Character), 140);
        Column("HwtColRole", nameof(Row.Role), 80);
        Column("HwtColPremium", nameof(Row.Premium), 110);
        Column("HwtColFloor1", nameof(Row.Floor1), 70);
        Column("HwtColFloor2", nameof(Row.Floor2), 70);
        Column("HwtColFloor3", nameof(Row.Floor3), 70);
        Column("HwtColState", nameof(Row.State), 300);
        _list.View = view;
    }

    private void Refresh()
    {
        var running = _hwt.Progress.Running;
        _summary.Text = Loc.Get(running ? "HwtStatusRunning" : "HwtStatusIdle");
        // A stopped run's status says the same as the summary; it is shown only when it says more.
        _detail.Text = _hwt.StatusText == _summary.Text ? string.Empty : _hwt.StatusText;

        _start.IsEnabled = !running;
        _stop.IsEnabled = running;
        // The settings are read by every tick of a run, so they change only while it is stopped.
        _setup.IsEnabled = !running;
        _locked.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        if (_setupOpened && _setupLocked != running)
            BuildSetup();

        var leader = _hwt.Leader();
        var rows = new List<Row>();
        foreach (var entry in _hwt.Party())
        {
            var limit = _hwt.Limit(entry);
            string Count(int floor) => $"{_hwt.Used(entry, floor)}/{limit}";
            rows.Add(new Row
            {
                Character = entry.Nick,
                Role = Loc.Get(entry.Id == leader?.Id ? "HwtLeader" : "HwtMember"),
                Premium = Formatting.Premium(_bots.Get(entry).Status?.Stats?.PremiumUntil),
                Floor1 = Count(1),
                Floor2 = Count(2),
                Floor3 = Count(3),
                State = StateText(entry)
            });
        }
        // Only what changed is replaced, so the list keeps its scroll position on every refresh.
        ListRows.Set(_list, rows);
    }

    /// <summary>The bot's HWT state, with its message after it.</summary>
    private string StateText(CharacterEntry entry)
    {
        var status = _bots.Get(entry).Status?.Hwt;
        if (status == null || string.IsNullOrEmpty(status.State))
            return string.Empty;
        var text = Loc.Get("HwtState" + status.State);
        return string.IsNullOrEmpty(status.Message) ? text : text + " · " + status.Message;
    }

    // ── Setup ───────────────────────────────────────────────────────────────

    private HwtConfig Config => _hwt.Config;

    private void BuildSetup()
    {
        if (!_setupOpened)
            return;
        // Each build starts from an empty page; the old controls and their handlers go with it.
        _setup.Children.Clear();
        _setup.Margin = new Thickness(4, 8, 4, 8);
        _setupLocked = _hwt.Progress.Running;
        _setup.Children.Add(new TextBlock { Text = Loc.Get("HwtSetupHint"), TextWrapping = TextWrapping.Wrap });

        BuildParty();

        _page.Heading("HwtFloors");
        for (var f = 1; f <= 3; f++)
        {
            var floor = f;
            _page.Check("HwtFloor" + floor, Config.Floors.Contains(floor), on =>
            {
                Config.Floors.Remove(floor);
                if (on)
                    Config.Floors.Add(floor);
                Config.Floors.Sort();
            });
        }

        BuildScripts();
        BuildFlowers();

        _page.Heading("HwtAfterFloor");
        _page.Choice(Config.AfterFloor, v => Config.AfterFloor = v,
            ("HwtAfterNextRun", HwtAfterFloor.NextRun),
            ("HwtAfterTraining", HwtAfterFloor.Training),
            ("HwtAfterStop", HwtAfterFloor.Stop));

        _page.Heading("HwtOther");
        // The coordinator sends at least 0 and 5 seconds.
        _page.Number("HwtWait", Config.WaitSeconds, 0, 600, "HwtSeconds", v => Config.WaitSeconds = v);
        _page.Number("HwtResWait", Config.ResWaitSeconds, 5, 600, "HwtSeconds", v => Config.ResWaitSeconds = v);
        _page.Check("HwtResScroll", Config.UseResScroll, v => Config.UseResScroll = v);
        _page.Check("HwtDebug", Config.DebugLog, v => Config.DebugLog = v);

        _page.Heading("ProfTitle");
        _setup.Children.Add(ProfileTableView.Build(_hwt.Party(), "ProfColHwt",
            _hwt.HwtProfile, (entry, profile) => { AutomationProfiles.Choose(Config.Profiles, entry, profile); _hwt.Save(); },
            _hwt.TrainingProfile, (entry, profile) => { AutomationProfiles.Choose(Config.TrainingProfiles, entry, profile); _hwt.Save(); },
            _setupLocked));
    }

    /// <summary>
    /// The group whose characters are offered, the party picked from them and its leader.
    /// </summary>
    private void BuildParty()
    {
        _page.Heading("HwtParty");
        var party = _hwt.Party();
        _page.Characters(Config.Group ?? string.Empty, g => Config.Group = g, _groups(), party, _entries(),
            Config.CharacterIds, _ => _hwt.Party().Count >= MaxParty ? Loc.Get("HwtMaxEight") : null,
            () => Dispatcher.BeginInvoke(BuildSetup));

        var leaderRow = _page.LabelRow("HwtLeaderLabel");
        var leaderBox = new ComboBox
        {
            ItemsSource = party,
            DisplayMemberPath = nameof(CharacterEntry.Nick),
            SelectedValuePath = nameof(CharacterEntry.Id),
            SelectedValue = Config.LeaderId,
            MinWidth = 200
        };
        leaderBox.SelectionChanged += (_, _) =>
        {
            if (leaderBox.SelectedValue is not string id)
                return;
            Config.LeaderId = id;
            _hwt.Save();
            Refresh();
        };
        leaderRow.Children.Add(leaderBox);
    }

    /// <summary>The script to the gate and one per floor; an empty floor script means the shipped one.</summary>
    private void BuildScripts()
    {
        _page.Heading("HwtScripts");
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        void Place(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
        void Script(string key, int row, string value, Action<string> set, Func<string?> fallback)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = Loc.Get(key), VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox { Text = value };
            var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            void ShowHint()
            {
                var path = box.Text.Length == 0 ? fallback() : null;
                hint.Text = path == null ? string.Empty : Loc.Format("HwtDefaultScript", path);
                hint.Visibility = path == null ? Visibility.Collapsed : Visibility.Visible;
            }
            void Commit()
            {
                box.Text = box.Text.Trim();
                set(box.Text);
                _hwt.Save();
                ShowHint();
            }
            box.LostFocus += (_, _) => Commit();
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                    Commit();
            };
            var browse = BoiWindow.MakeButton("HwtBrowse", primary: false, () =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Loc.Get("HwtScriptFilter") };
                if (dialog.ShowDialog(Host) != true)
                    return;
                box.Text = dialog.FileName;
                Commit();
            });
            browse.Margin = new Thickness(8, 3, 0, 3);
            var frame = BoiWindow.InputFrame(box);
            frame.Margin = new Thickness(0, 3, 0, 3);
            ShowHint();
            Place(label, row * 2, 0);
            Place(frame, row * 2, 1);
            Place(browse, row * 2, 2);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(hint, row * 2 + 1, 1);
        }
        Script("HwtGateScript", 0, Config.GateScript, v => Config.GateScript = v, () => null);
        for (var f = 1; f <= 3; f++)
        {
            var index = f - 1;
            var floor = f;
            // FloorScript gives the shipped script while the floor's own is empty.
            Script("HwtFloorScript" + floor, floor, Config.FloorScripts.ElementAtOrDefault(index) ?? string.Empty,
                v =>
                {
                    while (Config.FloorScripts.Count <= index)
                        Config.FloorScripts.Add(string.Empty);
                    Config.FloorScripts[index] = v;
                }, () => _hwt.FloorScript(floor));
        }
        _setup.Children.Add(grid);
    }

    private void BuildFlowers()
    {
        _page.Heading("HwtFlowers");
        _page.Muted(Loc.Get("HwtFlowerHint"));
        for (var n = 1; n <= 5; n++)
        {
            var number = n;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            var box = new CheckBox
            {
                Content = Loc.Format("HwtFlowerName", number) + ": " + HwtCoordinator.FlowerName(number),
                IsChecked = Config.Flowers.Contains(number),
                MinWidth = 260
            };
            void Set()
            {
                Config.Flowers.Remove(number);
                if (box.IsChecked == true)
                    Config.Flowers.Add(number);
                Config.Flowers.Sort();
                _hwt.Save();
            }
            box.Checked += (_, _) => Set();
            box.Unchecked += (_, _) => Set();
            row.Children.Add(box);
            var description = new TextBlock { Text = Loc.Get("HwtFlowerDesc" + number), Margin = new Thickness(8, 0, 0, 0) };
            description.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            row.Children.Add(description);
            _setup.Children.Add(row);
        }
        // The coordinator sends a range of 5 to 100 m.
        _page.Number("HwtFlowerRange", Config.FlowerRange, 5, 100, "HwtMeters", v => Config.FlowerRange = v);
    }
}
