/*
 * Builds a WPF panel that lists an automation log's entries, filtered by a character combo box and
 * capped at the newest rows. The constructor builds the toolbar and list, fills the combo, renders
 * the current entries, and then subscribes to the log's Added and Cleared events; Detach removes
 * those subscriptions. Refresh rebuilds every row from the log, while OnAdded appends one row and
 * trims the oldest. Both first hop to the panel's dispatcher when called from another thread.
 * UpdateCharacters refills the combo when the number of nicks changes.
 */
namespace CalviVik.Manager;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Services;
using CalviVik.Manager.ViewModels;

/// <summary>
/// One character filter over an automation's log. Rows are styled per level through shared
/// resources (<c>GreenBrush</c>/<c>AmberBrush</c>/<c>RedBrush</c>), so the tint follows the theme.
/// Each window creates its own instance over its own coordinator's log.
/// </summary>
internal sealed class AutomationLogView<T> where T : class, IAutomationLogEntry
{
    /// <summary>Combo sentinel for "all characters".</summary>
    private const string AllCharacters = "\u0001";

    /// <summary>Most rows kept in the list.</summary>
    private const int MaxRows = 2000;

    private readonly AutomationLog<T> _log;
    private readonly Func<IEnumerable<string>> _nicks;
    /// <summary>
    /// This field is not readonly because Refresh replaces the whole collection; OnAdded then
    /// appends to whichever instance is current.
    /// </summary>
    private ObservableCollection<LogRow> _rows = new();
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly ComboBox _character = new() { MinWidth = 170, Margin = new Thickness(0, 0, 8, 0) };
    private readonly CheckBox _autoScroll = new() { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0) };
    private readonly DockPanel _panel = new();

    public AutomationLogView(
        AutomationLog<T> log,
        Func<IEnumerable<string>> nicks,
        string clearConfirmKey,
        Func<Window> host)
    {
        _log = log;
        _nicks = nicks;

        _autoScroll.Content = Loc.Get("HwtLogAutoScroll");
        _character.SelectionChanged += (_, _) => Refresh();

        Button clear = new()
        {
            Content = Loc.Get("HwtLogClear"),
            MinWidth = 90,
            Margin = new Thickness(0, 0, 8, 0),
            Style = (Style)Application.Current.FindResource("FlatButton"),
        };
        clear.Click += (_, _) =>
        {
            // host() is evaluated only on click, so the confirmation dialog is owned by whatever
            // window the delegate returns at that moment.
            if (Dialogs.Message(host(), Loc.Get(clearConfirmKey), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                _log.Clear();
            }
        };

        StackPanel bar = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        bar.Children.Add(new TextBlock
        {
            Text = Loc.Get("HwtLogCharacter"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        bar.Children.Add(_character);
        bar.Children.Add(_autoScroll);
        bar.Children.Add(clear);

        _list.ItemsSource = _rows;
        // Each row renders as a wrapping TextBlock whose text and colour are bound to LogRow.Text
        // and LogRow.Brush.
        FrameworkElementFactory text = new(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(LogRow.Text)));
        text.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(LogRow.Brush)));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        _list.ItemTemplate = new DataTemplate { VisualTree = text };
        // Disabling the horizontal scrollbar gives rows a bounded width, so TextWrapping.Wrap
        // actually wraps long lines.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);

        // The bar docks to the top, and the list, as the last child, fills the remaining space.
        DockPanel.SetDock(bar, Dock.Top);
        _panel.Children.Add(bar);
        _panel.Children.Add(_list);

        // The combo is filled before the first Refresh so Shown reads a real selection; the log
        // events are hooked only after that.
        FillCharacters();
        Refresh();
        _log.Added += OnAdded;
        _log.Cleared += Refresh;
    }

    /// <summary>What the hosting window puts into its tab.</summary>
    public UIElement Element => _panel;

    /// <summary>
    /// Call when the tab is selected: new nicks show up here instead of requiring the user to
    /// open a bot's window first.
    /// </summary>
    public void UpdateCharacters()
    {
        // Only counts are compared: three nicks expect four items, so a rename that keeps the
        // count leaves the combo unchanged.
        int known = _nicks().Count() + 1; // +1 for the "all" sentinel item
        if (_character.Items.Count != known)
        {
            FillCharacters();
        }
    }

    /// <summary>Unhooks from the coordinator's log; call when the hosting window closes.</summary>
    public void Detach()
    {
        _log.Added -= OnAdded;
        _log.Cleared -= Refresh;
    }

    private void FillCharacters()
    {
        // This keeps the current choice across refills: if "Bob" is selected and still listed, he
        // stays selected; otherwise the selection falls back to all characters.
        string selected = _character.SelectedValue as string ?? AllCharacters;
        List<KeyValuePair<string, string>> items = [new(AllCharacters, Loc.Get("HwtLogAll"))];
        items.AddRange(_nicks().Select(n => new KeyValuePair<string, string>(n, n)));
        _character.DisplayMemberPath = "Value";
        _character.SelectedValuePath = "Key";
        _character.ItemsSource = items;
        _character.SelectedValue = items.Any(n => n.Key == selected) ? selected : AllCharacters;
    }

    /// <summary>Whether the entry passes the character filter; entries without a nick always do.</summary>
    private bool Shown(T entry)
    {
        // A null selection counts as all characters. Nick matching ignores case, so an entry for
        // "bob" shows under "Bob".
        string nick = _character.SelectedValue as string ?? AllCharacters;
        return nick == AllCharacters || entry.Nick.Length == 0 || string.Equals(entry.Nick, nick, StringComparison.OrdinalIgnoreCase);
    }

    private LogRow MakeRow(T entry)
    {
        // The themed brush is looked up from the panel first. If it is missing, fixed StateBrushes
        // colours are used, and any other level falls back to the application's TextBrush.
        string key = entry.Level switch
        {
            HwtLogLevel.Success => "GreenBrush",
            HwtLogLevel.Warning => "AmberBrush",
            HwtLogLevel.Error => "RedBrush",
            _ => "TextBrush",
        };
        Brush brush = _panel.TryFindResource(key) as Brush ?? entry.Level switch
        {
            HwtLogLevel.Success => StateBrushes.Green,
            HwtLogLevel.Warning => StateBrushes.Amber,
            HwtLogLevel.Error => StateBrushes.Red,
            _ => (Brush)Application.Current.FindResource("TextBrush"),
        };
        return new LogRow { Text = entry.ToString(), Brush = brush };
    }

    private void Refresh()
    {
        // Log events may arrive on a worker thread, so the call is re-queued on the panel's
        // dispatcher instead of touching controls directly.
        if (!_panel.Dispatcher.CheckAccess())
        {
            _panel.Dispatcher.BeginInvoke(new Action(Refresh));
            return;
        }

        // Filtering happens before the cap, so the limit counts only shown entries: 2500 matching
        // entries yield rows for the newest 2000.
        _rows = new ObservableCollection<LogRow>(_log.Entries.Where(Shown).TakeLast(MaxRows).Select(MakeRow));
        _list.ItemsSource = _rows;
        ScrollToEnd();
    }

    private void OnAdded(T entry)
    {
        if (!_panel.Dispatcher.CheckAccess())
        {
            // The lambda captures the entry, so the same entry is handled after the dispatcher
            // hop.
            _panel.Dispatcher.BeginInvoke(new Action(() => OnAdded(entry)));
            return;
        }

        // Entries the current filter hides are dropped here, not buffered; they appear again only
        // when a Refresh rebuilds from the log.
        if (!Shown(entry))
        {
            return;
        }

        _rows.Add(MakeRow(entry));
        // Rows are trimmed from the front, so the oldest go first.
        while (_rows.Count > MaxRows)
        {
            _rows.RemoveAt(0);
        }
        ScrollToEnd();
    }

    private void ScrollToEnd()
    {
        // The list scrolls only while auto-scroll is checked. An empty list is skipped because
        // _rows[^1] would throw.
        if (_autoScroll.IsChecked == true && _rows.Count > 0)
        {
            _list.ScrollIntoView(_rows[^1]);
        }
    }

    /// <summary>
    /// A row holds the binding source for the item template; its properties are init-only, so a row
    /// never changes after MakeRow.
    /// </summary>
    private sealed class LogRow
    {
        /// <summary>The line's text.</summary>
        public string Text { get; init; }

        /// <summary>The level's colour brush.</summary>
        public Brush Brush { get; init; }
    }
}
