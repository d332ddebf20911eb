/*
 * Builds a WPF grid that lists characters one per row, with a name column and two combo boxes for
 * choosing an automation profile and a training profile. Row 0 holds localized headers, and the
 * caller supplies the automation header's key. Current choices are read through the caller's
 * getter delegates and new choices go back through the setter delegates, so the grid keeps no
 * profile state of its own. Passing locked disables every combo box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;

namespace CalviVik.Manager
{
    internal static class ProfileTableView
    {
        public static Grid Build(IEnumerable<CharacterEntry> characters,
            string automationColumnKey,
            Func<CharacterEntry, string> automationProfile,
            Action<CharacterEntry, string> setAutomationProfile,
            Func<CharacterEntry, string> trainingProfile,
            Action<CharacterEntry, string> setTrainingProfile,
            bool locked)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            // Fixed pixel widths for the character, automation and training columns, in that
            // order.
            foreach (var width in new[] { 180, 200, 200 })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Each row needs its RowDefinition added before its cells are placed here.
            void Cell(UIElement element, int row, int column)
            {
                Grid.SetRow(element, row);
                Grid.SetColumn(element, column);
                grid.Children.Add(element);
            }

            Cell(new TextBlock { Text = Loc.Get("ProfColCharacter"), FontWeight = FontWeights.SemiBold }, 0, 0);
            Cell(new TextBlock { Text = Loc.Get(automationColumnKey), FontWeight = FontWeights.SemiBold }, 0, 1);
            Cell(new TextBlock { Text = Loc.Get("ProfColTraining"), FontWeight = FontWeights.SemiBold }, 0, 2);

            var rows = characters.ToList();
            if (rows.Count == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Cell(new TextBlock { Text = Loc.Get("ProfNoCharacters"), Margin = new Thickness(0, 4, 0, 0) }, 1, 0);
                // ^1 is the message TextBlock that Cell just appended, so it spans all three
                // columns.
                Grid.SetColumnSpan(grid.Children[^1], 3);
                return grid;
            }

            // Row 0 holds the headers, so three characters fill rows 1 to 3.
            var r = 1;
            foreach (var entry in rows)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Cell(new TextBlock { Text = entry.Nick, VerticalAlignment = VerticalAlignment.Center }, r, 0);
                // Each lambda captures its own entry, so every box writes back to its own
                // character.
                Cell(Choice(entry, automationProfile(entry), p => setAutomationProfile(entry, p), locked), r, 1);
                Cell(Choice(entry, trainingProfile(entry), p => setTrainingProfile(entry, p), locked), r, 2);
                r++;
            }

            return grid;
        }

        private static ComboBox Choice(CharacterEntry entry, string selected, Action<string> set, bool locked)
        {
            // Items pair a profile key with its display name, and SelectedValue is matched against
            // the key.
            var box = new ComboBox
            {
                ItemsSource = AutomationProfiles.ProfilesOf(entry)
                    .Select(p => new KeyValuePair<string, string>(p, BotProfileStore.DisplayName(entry.StorageKey, p)))
                    .ToList(),
                DisplayMemberPath = "Value",
                SelectedValuePath = "Key",
                SelectedValue = selected,
                Margin = new Thickness(0, 3, 8, 3),
                IsEnabled = !locked
            };
            // The handler is attached after the initial SelectedValue is set, so that first
            // selection does not call the setter, and a non-string value such as a cleared
            // selection is ignored.
            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedValue is string profile)
                    set(profile);
            };
            return box;
        }
    }
}
