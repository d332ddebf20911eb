using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;

namespace CalviVik.Manager;

/// <summary>
/// The setup page of the HWT and Styria windows: rows added in order, each change saved at once
/// in the automation's config; and the frame of those windows around it.
/// </summary>
internal sealed class SetupPage
{
    private readonly StackPanel _page;
    private readonly Action _save;

    public SetupPage(StackPanel page, Action save)
    {
        _page = page;
        _save = save;
    }

    /// <summary>
    /// An automation window's content: the header lines, then the tabs Progress, Log and Settings,
    /// their texts under keyPrefix. The log's character filter is filled again when its tab opens;
    /// firstOpen runs when the settings tab is first opened, so the page is built only then.
    /// </summary>
    public static DockPanel Frame(string keyPrefix, UIElement[] header, UIElement progress, UIElement log,
        Action logOpened, TextBlock locked, StackPanel setup, Action firstOpen)
    {
        locked.Text = Loc.Get(keyPrefix + "SetupLocked");
        locked.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var tabs = new TabControl { Background = System.Windows.Media.Brushes.Transparent };
        tabs.Items.Add(new TabItem { Header = Loc.Get(keyPrefix + "TabProgress"), Content = progress });
        var logTab = new TabItem { Header = Loc.Get(keyPrefix + "TabLog"), Content = log };
        tabs.Items.Add(logTab);
        var setupPage = new DockPanel();
        DockPanel.SetDock(locked, Dock.Top);
        setupPage.Children.Add(locked);
        setupPage.Children.Add(new ScrollViewer { Content = setup, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var setupTab = new TabItem { Header = Loc.Get(keyPrefix + "TabSetup"), Content = setupPage };
        tabs.Items.Add(setupTab);

        var opened = false;
        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from the combo boxes inside the tabs; only the tab
            // control's own selection counts.
            if (e.Source != tabs)
                return;
            if (tabs.SelectedItem == logTab)
                logOpened();
            if (tabs.SelectedItem == setupTab && !opened)
            {
                opened = true;
                firstOpen();
            }
        };

        var all = new DockPanel { Margin = new Thickness(14) };
        foreach (var element in header)
        {
            DockPanel.SetDock(element, Dock.Top);
            all.Children.Add(element);
        }
        all.Children.Add(tabs);
        return all;
    }

    public void Heading(string key) => _page.Children.Add(new TextBlock
    {
        Text = Loc.Get(key), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4)
    });

    public void Muted(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _page.Children.Add(block);
    }

    /// <summary>A labelled row added to the page; the caller puts the control into it.</summary>
    public StackPanel LabelRow(string key)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        row.Children.Add(new TextBlock
        {
            Text = Loc.Get(key), VerticalAlignment = VerticalAlignment.Center, MinWidth = 120,
            Margin = new Thickness(0, 0, 10, 0)
        });
        _page.Children.Add(row);
        return row;
    }

    /// <summary>A check box, with the text of hintKey as its tooltip when it has one.</summary>
    public void Check(string key, bool value, Action<bool> set, string? hintKey = null, double top = 4)
    {
        var box = new CheckBox
        {
            Content = Loc.Get(key), IsChecked = value, Margin = new Thickness(0, top, 0, 0),
            ToolTip = hintKey == null ? null : Loc.Get(hintKey)
        };
        // Both events read IsChecked, so either one saves the box's current state.
        box.Checked += (_, _) => { set(box.IsChecked == true); _save(); };
        box.Unchecked += (_, _) => { set(box.IsChecked == true); _save(); };
        _page.Children.Add(box);
    }

    /// <summary>One radio button per choice; they share a panel, which makes them one group.</summary>
    public void Choice<T>(T value, Action<T> set, params (string Key, T Value)[] choices) where T : struct, Enum
    {
        var panel = new StackPanel();
        foreach (var (key, choice) in choices)
        {
            var radio = new RadioButton
            {
                Content = Loc.Get(key), IsChecked = value.Equals(choice), Margin = new Thickness(0, 3, 0, 0)
            };
            radio.Checked += (_, _) => { set(choice); _save(); };
            panel.Children.Add(radio);
        }
        _page.Children.Add(panel);
    }

    /// <summary>An edit box committed on leaving it or on Enter; the key's "Hint" text is its tooltip.</summary>
    public StackPanel Field(string key, string value, double width, Func<string, string?> commit)
    {
        var row = LabelRow(key);
        row.ToolTip = Loc.Get(key + "Hint");
        var box = new TextBox { Text = value, Width = width };
        void Commit()
        {
            // The box always ends up showing the saved value, so unusable input simply reverts.
            if (commit(box.Text.Trim()) is { } saved)
            {
                value = saved;
                _save();
            }
            box.Text = value;
        }
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                Commit();
        };
        row.Children.Add(BoiWindow.InputFrame(box));
        return row;
    }

    /// <summary>A whole number in its range, with its unit when it has one.</summary>
    public void Number(string key, int value, int min, int max, string? unitKey, Action<int> set)
    {
        var row = Field(key, value.ToString(), 50, text =>
        {
            if (!int.TryParse(text, out var parsed))
                return null;
            // An out-of-range value is coerced into the option's range rather than rejected.
            var clamped = Math.Clamp(parsed, min, max);
            set(clamped);
            return clamped.ToString();
        });
        if (unitKey != null)
            row.Children.Add(new TextBlock { Text = Loc.Get(unitKey), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0) });
    }

    /// <summary>
    /// The group whose characters are offered and the characters chosen from it. The chosen come
    /// first, so one from another group can still be taken out; refusal says why a character
    /// cannot be added, or null. A change of either builds the page again.
    /// </summary>
    public void Characters(string group, Action<string> setGroup, IEnumerable<string> groups,
        List<CharacterEntry> chosen, IEnumerable<CharacterEntry> entries, List<string> ids,
        Func<CharacterEntry, string?> refusal, Action rebuild)
    {
        var groupRow = LabelRow("HwtGroupLabel");
        // "" stands for the characters in no group.
        var choices = new[] { new KeyValuePair<string, string>("", Loc.Get("HwtNoGroup")) }
            .Concat(groups.Where(g => g.Length > 0).Select(g => new KeyValuePair<string, string>(g, g))).ToList();
        var groupBox = new ComboBox
        {
            ItemsSource = choices,
            DisplayMemberPath = "Value",
            SelectedValuePath = "Key",
            SelectedValue = group,
            MinWidth = 200
        };
        groupBox.SelectionChanged += (_, _) =>
        {
            if (groupBox.SelectedValue is not string picked || picked == group)
                return;
            setGroup(picked);
            _save();
            rebuild();
        };
        groupRow.Children.Add(groupBox);

        var offered = chosen.Concat(entries.Where(e => (e.Group ?? string.Empty) == group && chosen.All(c => c.Id != e.Id)));
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        foreach (var character in offered)
        {
            var box = new CheckBox
            {
                Content = $"{character.Nick} ({character.Username})",
                IsChecked = ids.Contains(character.Id),
                Margin = new Thickness(0, 2, 16, 2),
                MinWidth = 170
            };
            box.Checked += (_, _) =>
            {
                if (refusal(character) is { } why)
                    Dialogs.Message(Window.GetWindow(_page)!, why, MessageBoxButton.OK, MessageBoxImage.Warning);
                else if (!ids.Contains(character.Id))
                    ids.Add(character.Id);
                _save();
                rebuild();
            };
            box.Unchecked += (_, _) =>
            {
                ids.Remove(character.Id);
                _save();
                rebuild();
            };
            panel.Children.Add(box);
        }
        _page.Children.Add(panel);
    }
}
