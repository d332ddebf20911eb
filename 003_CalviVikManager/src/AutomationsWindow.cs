namespace CalviVik.Manager;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;
using CalviVik.Manager.ViewModels;

/// <summary>
/// The single Automations window: one tab per automation with its settings and its log.
/// Each tab is created when first opened (from its tab's <c>Tag</c>), so only the first tab is
/// built up front and each still reads the coordinator's already-loaded settings; a tab never
/// rebuilds once its controls hold what the user typed.
/// </summary>
internal sealed class AutomationsWindow : Window
{
    /// <summary>
    /// Only tabs that were built add to this list; unbuilt tabs have nothing to unhook.
    /// </summary>
    private readonly List<Action> _detach = [];

    public AutomationsWindow(
        Window owner,
        BoiCoordinator boi,
        HwtCoordinator hwt,
        StyriaCoordinator styria,
        BotManager bots,
        Func<IEnumerable<CharacterEntry>> entries,
        Func<IEnumerable<string>> groups)
    {
        Title = Loc.Get("AutomationsMenu");
        Owner = owner;
        Width = 1000;
        Height = 700;
        MinWidth = 760;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.SetResourceReference(BackgroundProperty, "WindowBrush");
        this.SetResourceReference(ForegroundProperty, "TextBrush");
        Theme.ApplyTitleBar(this);

        TabControl tabs = new() { Background = Brushes.Transparent, Margin = new Thickness(8) };
        tabs.Items.Add(Lazy("BoiTitle", () =>
        {
            BoiWindow view = new(boi, bots, entries);
            _detach.Add(view.Detach);
            return view;
        }));
        tabs.Items.Add(Lazy("HwtTitle", () =>
        {
            HwtWindow view = new(hwt, bots, entries, groups);
            _detach.Add(view.Detach);
            return view;
        }));
        tabs.Items.Add(Lazy("StyTitle", () =>
        {
            StyriaWindow view = new(styria, bots, entries, groups);
            _detach.Add(view.Detach);
            return view;
        }));
        // Settings is last; its content is not built lazily.
        tabs.Items.Add(new TabItem { Header = Loc.Get("AutomationsSettings"), Content = new Grid() });

        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from controls inside the tabs too; only this TabControl counts.
            if (e.Source != tabs)
            {
                return;
            }
            // The builder runs only while Content is null, so a tab is built once and keeps what
            // the user typed. The settings tab has no builder in its Tag and is skipped.
            if (tabs.SelectedItem is TabItem { Tag: Func<UIElement> build } item && item.Content is null)
            {
                item.Content = build();
            }
        };

        Content = tabs;

        tabs.SelectedIndex = 0;

        // Builds the first tab whether or not setting SelectedIndex raised SelectionChanged. The
        // null check stops it from being built twice.
        if (tabs.Items[0] is TabItem first && first.Tag is Func<UIElement> firstBuild && first.Content is null)
        {
            first.Content = firstBuild();
        }

        // When this window closes, every built view is unhooked from its coordinator's log.
        Closed += (_, _) =>
        {
            foreach (Action detach in _detach)
            {
                detach();
            }
        };
    }

    /// <summary>
    /// The builder is stored in Tag, and Content stays null until the tab is first selected.
    /// </summary>
    private static TabItem Lazy(string headerKey, Func<UIElement> build) =>
        new()
        {
            Header = Loc.Get(headerKey),
            Tag = build,
        };
}
