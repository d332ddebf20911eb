/*
 * Builds a two-column character table once in the constructor from the LeftRows and RightRows key
 * lists. Each value cell is registered in _values or _bars under its label key. Show then refills
 * those cells from a bot's status on every call. Every key passed to Set, SetBar or SetPercentBar
 * must appear in these lists, because the lookups use the dictionary indexer, which throws on a
 * missing key. Missing data is shown as a dash, and bar rows show a 0 to 100 ProgressBar with a
 * text readout laid over it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System;
using CalviVik.Manager.Localization;

namespace CalviVik.Manager;

/// <summary>The character panel: each value is a label and a value pair, laid out in two columns.</summary>
public sealed class StatsView : ScrollViewer
{
    /// <summary>Label texts of the table; a leading '#' marks a bar row.</summary>
    private static readonly string[] LeftRows =
    [
        "StatVersion", "StatQueue", "StatServer", "StatGuild", "StatJobName", "StatLevel", "StatJobLevel",
        "StatPosition", "StatBotting", "StatTracing", "StatStatus", "StatTimeLevel", "StatSP",
        "StatExpGained", "StatSPGained", "StatPremium",
    ];

    /// <summary>
    /// HP, MP and EXP are the bar rows; BuildRows strips the '#' before storing their keys.
    /// </summary>
    private static readonly string[] RightRows =
    [
        "#StatHP", "#StatMP", "StatDead", "#StatEXP", "StatGold", "StatDrops", "StatBottingTime",
        "StatKills", "StatDeaths", "StatExpMinute", "StatExpHour", "StatSPMinute", "StatSPHour",
    ];

    private readonly TextBlock _name = new()
    {
        FontSize = 24,
        FontWeight = FontWeights.Bold,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 4, 0, 10),
    };

    /// <summary>
    /// Both maps are filled only by BuildRows and are keyed by the label key without its '#'.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _values = [];
    private readonly Dictionary<string, (ProgressBar Bar, TextBlock Text)> _bars = [];

    public StatsView()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        // Two equal columns with a gap between them.
        Grid columns = new() { Margin = new Thickness(10, 0, 10, 10) };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The fixed 24-pixel middle column forms the gap; the left grid stays in the default
        // column 0, and the right grid is moved to column 2.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid left = BuildRows(LeftRows);
        Grid right = BuildRows(RightRows);
        Grid.SetColumn(right, 2);
        columns.Children.Add(left);
        columns.Children.Add(right);

        StackPanel stack = new();
        stack.Children.Add(_name);
        stack.Children.Add(columns);
        Content = stack;
    }

    private Grid BuildRows(string[] keys)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        foreach (string raw in keys)
        {
            bool bar = raw.StartsWith('#');
            string key = bar ? raw[1..] : raw;
            // Each key adds one Auto-height row, and its index is the row count before the add, so
            // labels and values line up in list order.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock label = new()
            {
                Text = Loc.Get(key),
                Margin = new Thickness(0, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(label, row);
            grid.Children.Add(label);

            FrameworkElement value;
            if (bar)
            {
                // A bar with its numbers laid over it.
                ProgressBar progress = new() { Height = 18, Minimum = 0, Maximum = 100 };
                TextBlock readout = new()
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11,
                };
                // The bar and its readout share one grid cell, so the readout, added second, is
                // drawn on top of the bar.
                Grid holder = new() { Margin = new Thickness(0, 2, 0, 2) };
                holder.Children.Add(progress);
                holder.Children.Add(readout);
                _bars[key] = (progress, readout);
                value = holder;
            }
            else
            {
                TextBlock text = new()
                {
                    Margin = new Thickness(0, 3, 0, 3),
                    TextWrapping = TextWrapping.Wrap,
                };
                _values[key] = text;
                value = text;
            }
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }
        return grid;
    }

    /// <summary>Fills the table from the bot's status; without a connected bot the values show dashes.</summary>
    public void Show(string nick, Services.BotInstance? instance)
    {
        // A status is used only while the instance reports itself connected; otherwise status and
        // stats are both null and each field falls back to a dash.
        Protocol.BotStatus? status = instance?.IsConnected == true ? instance.Status : null;
        Protocol.CharacterStats? stats = status?.Stats;

        // The character name from the status is shown only when stats exist and the name is
        // non-empty; in every other case the nick passed in is shown.
        _name.Text = stats is not null && !string.IsNullOrEmpty(status!.Character) ? status.Character : nick;

        Set("StatVersion", Or(status?.Version));
        Set("StatQueue", Or(status?.Queue));
        Set("StatServer", Or(stats?.Server));
        Set("StatGuild", Or(stats?.Guild));
        Set("StatJobName", Or(stats?.JobName));
        Set("StatLevel", stats?.Level.ToString() ?? "—");
        Set("StatJobLevel", stats?.JobLevel.ToString() ?? "—");
        Set("StatPosition", Or(stats?.Position));
        Set("StatBotting", status is null ? "—" : Loc.Get(status.BotRunning ? "Yes" : "No"));
        Set("StatTracing", status is null ? "—" :
            string.IsNullOrEmpty(status.TraceTarget) ? Loc.Get("No") : status.TraceTarget);
        Set("StatStatus", StatusText(instance, status));
        Set("StatTimeLevel", TimeToLevel(stats));
        Set("StatSP", stats?.SkillPoints.ToString("N0") ?? "—");
        // The percent sign is appended only when a value exists, so a missing value shows just the
        // dash.
        Set("StatExpGained", Number(stats?.ExperienceGained, "0.00") + (stats?.ExperienceGained is null ? "" : "%"));
        Set("StatSPGained", Number(stats?.SkillPointsGained, "N0"));
        Set("StatPremium", stats is null ? "—" : ViewModels.Formatting.Premium(stats.PremiumUntil));

        SetBar("StatHP", stats?.Health, stats?.MaxHealth);
        SetBar("StatMP", stats?.Mana, stats?.MaxMana);
        // Stats is read from status, so a non-null stats means status is also non-null here.
        Set("StatDead", stats is null ? "—" : Loc.Get(status!.Alive ? "No" : "Yes"));
        SetPercentBar("StatEXP", stats?.ExperiencePercent);

        Set("StatGold", stats?.Gold.ToString("N0") ?? "—");
        Set("StatDrops", Number(stats?.Drops, "N0"));
        Set("StatBottingTime", Or(stats?.BottingTime));
        Set("StatKills", Number(stats?.Kills, "N0"));
        Set("StatDeaths", Number(stats?.Deaths, "N0"));
        // The per-minute figures are the hourly rate divided by 60; for example, 3.00% per hour
        // shows as 0.05% per minute.
        Set("StatExpMinute", stats?.ExperiencePerHour is null ? "—" : (stats.ExperiencePerHour.Value / 60).ToString("0.00") + "%");
        Set("StatExpHour", stats?.ExperiencePerHour is null ? "—" : stats.ExperiencePerHour.Value.ToString("0.00") + "%");
        Set("StatSPMinute", stats?.SkillPointsPerHour is null ? "—" : (stats.SkillPointsPerHour.Value / 60).ToString("N0"));
        Set("StatSPHour", Number(stats?.SkillPointsPerHour, "N0"));
    }

    /// <summary>
    /// Null and the empty string both produce a dash; any other value uses its ToString.
    /// </summary>
    private static string Or(object? value) => value is null or "" ? "—" : value.ToString()!;
    private static string Number(double? value, string format) => value is null ? "—" : value.Value.ToString(format);

    private static string StatusText(Services.BotInstance? instance, Protocol.BotStatus? status)
    {
        // The checks run in order. A closed bot wins first, then in-game, then loading, which
        // counts only while connected and responsive. Because status is null whenever the instance
        // is not connected, a running but disconnected bot reads as connecting.
        if (instance is null || !instance.IsRunning) return Loc.Get("BotClosed");
        if (status?.InGame == true) return Loc.Get("StatConnected");
        // Mid-load reads as a brief wait while the bot is connected and responsive.
        if (status?.Loading == true && instance.IsConnected && !instance.IsUnresponsive) return Loc.Get("ConnLoading");
        if (status is null || status.Connecting) return Loc.Get("Connecting");
        return Loc.Get("StatDisconnected");
    }

    /// <summary>Estimates the time to the next level from the experience gained per hour,
    /// read as days, hours and minutes.</summary>
    private static string TimeToLevel(Protocol.CharacterStats? stats)
    {
        // The negated pattern also rejects a null rate and a zero rate, so the division below
        // never divides by zero.
        if (stats?.ExperiencePerHour is not > 0) return "—";
        // For example, 40% progress at 12% per hour gives (100 - 40) / 12 = 5 hours. A negative
        // result (progress above 100%) or one longer than a year shows a dash.
        double hours = (100 - stats.ExperiencePercent) / stats.ExperiencePerHour.Value;
        if (hours is < 0 or > 24 * 365) return "—";
        TimeSpan span = TimeSpan.FromHours(hours);
        // TotalDays is truncated to whole days, while Hours and Minutes are the remaining
        // components, so 30.5 hours reads as 1 day, 6 hours, 30 minutes.
        return Loc.Format("DurationFormat", (int)span.TotalDays, span.Hours, span.Minutes);
    }

    private void Set(string key, string text) => _values[key].Text = text;

    private void SetBar(string key, int? value, int? maximum)
    {
        (ProgressBar bar, TextBlock text) = _bars[key];
        // A missing value, a missing maximum or a maximum of zero or less empties the bar and
        // shows a dash, which also avoids dividing by zero.
        if (value is null || maximum is null or <= 0)
        {
            bar.Value = 0;
            text.Text = "—";
            return;
        }
        // For example, 750 of 1000 fills the bar to 75. The clamp keeps a value above its maximum
        // at 100 and a negative value at 0, while the text still shows the raw numbers.
        bar.Value = Math.Clamp(value.Value * 100.0 / maximum.Value, 0, 100);
        text.Text = $"{value}/{maximum}";
    }

    private void SetPercentBar(string key, double? percent)
    {
        (ProgressBar bar, TextBlock text) = _bars[key];
        // A null percent leaves the bar empty; values outside 0 to 100 are clamped for the bar
        // only, and the readout shows the real number.
        bar.Value = Math.Clamp(percent ?? 0, 0, 100);
        text.Text = percent is null ? "—" : percent.Value.ToString("0.00") + "%";
    }
}
