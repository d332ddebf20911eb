/*
 * Turns one bot instance into display text, brushes and icons for a row, working from its runtime
 * flags and its last status snapshot. The states build on each other: IsOnline needs an in-game
 * status on a connected, responsive bot, IsLoading and IsConnecting apply only when it is not
 * online, and the brushes, opacity and texts choose among them. Every property is computed when
 * read, so the view picks up changes after RefreshAll is raised.
 */
using System.Windows;
using System.Windows.Media;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;

namespace CalviVik.Manager.ViewModels;

public sealed class CharacterViewModel : ObservableObject
{
    public CharacterViewModel(BotInstance instance)
    {
        Instance = instance;
    }

    public BotInstance Instance { get; }
    public CharacterEntry Entry => Instance.Entry;
    public string Nick => Entry.Nick;
    public string Profile => BotProfileStore.DisplayName(Entry.StorageKey, Entry.Profile);
    public bool IsRunning => Instance.IsRunning;
    /// <summary>
    /// Colour follows Watched, not IsRunning.
    /// </summary>
    public Brush RunningBrush => Instance.Watched ? StateBrushes.Green : StateBrushes.Red;

    // Only a live, responsive bot counts as online. A non-responsive one keeps its
    // last snapshot but must not show as Online.
    public bool IsOnline => Instance.Status?.InGame == true && Instance.IsConnected && !Instance.IsUnresponsive;

    // Loading is only trusted on a live, responsive bot, not on a stale snapshot.
    public bool IsLoading => !IsOnline && Instance.IsConnected && !Instance.IsUnresponsive && (Instance.Status?.Loading ?? false);

    public Brush OnlineBrush => IsOnline || IsLoading ? StateBrushes.Green : StateBrushes.Red;

    private string? _buildKey;
    private ImageSource[] _buildIcons = Array.Empty<ImageSource>();

    public ImageSource[] BuildIcons
    {
        get
        {
            // An online bot shows the builds from its live status; otherwise, or when that list is
            // null, the stored entry's builds are used.
            var builds = IsOnline ? Instance.Status?.Builds : null;
            builds ??= Entry.Builds;
            if (builds != null)
            {
                // The joined names act as a cache key, e.g. "Sword,Bow", so icons are rebuilt only
                // when the list changes; when both lists are null the previous icons are returned.
                var key = string.Join(",", builds);
                if (key != _buildKey)
                {
                    _buildKey = key;
                    // Names without an icon are dropped, so the array can be shorter than the
                    // build list.
                    _buildIcons = builds.Select(WeaponIcons.Get).Where(icon => icon != null).ToArray()!;
                }
            }
            return _buildIcons;
        }
    }

    public double BuildOpacity => IsOnline || IsLoading ? 1.0 : 0.35;

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, this is starting, a pending restart, or a running
    /// process whose status is missing or still reports Connecting.
    /// </summary>
    public bool IsConnecting =>
        !IsOnline && (Instance.IsStarting || Instance.RestartPending || Instance.IsRunning && (Instance.Status == null || Instance.Status.Connecting));

    public Brush ConnectionBrush => IsOnline || IsLoading ? StateBrushes.Green : IsConnecting ? StateBrushes.Amber : StateBrushes.Red;

    public string ConnectionText
    {
        get
        {
            // Checked first so an unresponsive bot never shows a stale queue or loading text.
            if (Instance.IsUnresponsive)
                return Loc.Get("NoResponse");
            if (IsLoading)
                return Loc.Get("ConnLoading");
            if (IsConnecting)
            {
                // The login queue position when there is one; plain "Connecting..." otherwise.
                return string.IsNullOrEmpty(Instance.Status?.Queue)
                    ? Loc.Get("Connecting")
                    : Loc.Format("ConnectingQueue", Instance.Status!.Queue!);
            }
            return Loc.Get(IsOnline ? "Online" : "Offline");
        }
    }

    /// <summary>
    /// IsOnline guarantees a non-null Status, which is why the null-forgiving operator is used here
    /// and below.
    /// </summary>
    public string PremiumText => IsOnline ? Formatting.Premium(Instance.Status!.Stats?.PremiumUntil) : "—";
    public string LifeText => IsOnline ? Loc.Get(Instance.Status!.Alive ? "Alive" : "Dead") : "—";
    /// <summary>
    /// UnsetValue makes the binding behave as if it produced no value, so the target falls back to
    /// its default colour.
    /// </summary>
    public object LifeBrush => IsOnline ? (Instance.Status!.Alive ? StateBrushes.Green : StateBrushes.Red) : DependencyProperty.UnsetValue;
    public string StateText => Loc.Get(IsOnline ? "InGame" : IsLoading ? "ConnLoading" : "NotInGame");
    public string LocationText => IsOnline && !string.IsNullOrWhiteSpace(Instance.Status!.Location) ? Instance.Status!.Location! : "—";

    public string BotText
    {
        get
        {
            // A closed process wins; a running one with no snapshot yet shows a dash.
            if (!IsRunning)
                return Loc.Get("BotClosed");
            if (Instance.Status == null)
                return "—";
            return Loc.Get(Instance.Status.BotRunning ? "BotRunning" : "BotStopped");
        }
    }
}
