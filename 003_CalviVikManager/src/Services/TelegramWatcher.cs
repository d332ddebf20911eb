/*
 * Turns status updates, exit notices, milestones and log lines from the bot manager and the three
 * automation coordinators into TelegramNotifier events. The constructor only subscribes handlers,
 * so everything after it runs when those sources raise events. Two maps carry state between
 * handlers: _dropped records when a character was reported as disconnected, so a later return to
 * the game can be reported as a reconnect. _closedByUser records exits the user caused, so
 * automation errors and warnings that follow are not reported.
 */
using CalviVik.Manager.Models;

namespace CalviVik.Manager.Services;

/// <summary>
///     Decides which game events reach Telegram. Reads bot statuses from the same updates that
///     drive the UI, so it never opens a second connection to a client.
/// </summary>
public sealed class TelegramWatcher
{
    /// <summary>A client bot stop this close after an automation stopped it is not reported.</summary>
    private static readonly TimeSpan AutomationStopWindow = TimeSpan.FromSeconds(20);

    /// <summary>A reconnect is reported only this long after a drop.</summary>
        private static readonly TimeSpan ReconnectWindow = TimeSpan.FromMinutes(30);
        /// <summary>
        /// For this long after the user closes a client, automation errors and warnings for that
        /// character are suppressed.
        /// </summary>
        private static readonly TimeSpan ClosedByUserWindow = TimeSpan.FromMinutes(2);
    private readonly TelegramNotifier _notifier;
    private readonly Func<CharacterEntry, bool> _inAutomation;
    private readonly Func<IEnumerable<CharacterEntry>> _entries;
    /// <summary>
    /// Character id to the time a disconnect was reported. It is cleared on a planned or user exit
    /// and consumed by the first return to the game.
    /// </summary>
    private readonly Dictionary<string, DateTime> _dropped = new();
    private readonly Dictionary<string, DateTime> _closedByUser = new();
        /// <summary>
        /// Returns false for a null id, so log lines without a known character are never
        /// suppressed.
        /// </summary>
        private bool ClosedByUser(string? characterId) =>
            characterId != null && _closedByUser.TryGetValue(characterId, out var at) &&
            DateTime.UtcNow - at < ClosedByUserWindow;

    public TelegramWatcher(
        TelegramNotifier notifier, BotManager bots,
        BoiCoordinator boi, HwtCoordinator hwt, StyriaCoordinator styria,
        Func<CharacterEntry, bool> inAutomation,
        Func<IEnumerable<CharacterEntry>> entries)
    {
        _notifier = notifier;
        _inAutomation = inAutomation;
        _entries = entries;

        // Hwt and Styria share one handler and pass their own event kinds. Log lines are filtered
        // by whether that automation is running at the moment the line arrives.
        hwt.Milestone += (milestone, text) =>
            OnMilestone(milestone, text, TelegramEvent.HwtStarted, TelegramEvent.HwtRound,
                TelegramEvent.HwtFinished, TelegramEvent.HwtStopped);
        hwt.Log.Added += line =>
            OnAutomationLog(hwt.Progress.Running, line.Level, line.Nick, line.Text,
                TelegramEvent.HwtError, TelegramEvent.HwtWarning);

        styria.Milestone += (milestone, text) =>
            OnMilestone(milestone, text, TelegramEvent.StyStarted, TelegramEvent.StyRound,
                TelegramEvent.StyFinished, TelegramEvent.StyStopped);
        styria.Log.Added += line =>
            OnAutomationLog(styria.Progress.Running, line.Level, line.Nick, line.Text,
                TelegramEvent.StyError, TelegramEvent.StyWarning);

        bots.StatusUpdated += OnStatus;
        bots.BotExited += OnExited;

        boi.Milestone += OnBoiMilestone;
        boi.Log.Added += line => OnBoiLog(line, boi.Progress.Running);
    }

    /// <summary>Lifecycle and combat events, per character.</summary>
    private void OnStatus(BotInstance instance, Protocol.BotStatus? previous, Protocol.BotStatus current)
    {
        var entry = instance.Entry;

        // Chat lines are forwarded before the exit and null checks, so they still arrive while an
        // exit is pending.
        if (current?.Chats is { Length: > 0 } chats)
        {
            OnChats(entry, chats);
        }

        if (current is null || instance.ExitRequested)
        {
            return;
        }

        // Regained contact with a client that we reported as dropped → cancel that report.
        if (current.InGame && (previous == null || !previous.InGame) &&
            _dropped.Remove(entry.Id, out var droppedAt) &&
            DateTime.UtcNow - droppedAt < ReconnectWindow)
        {
            Notify(TelegramEvent.Reconnected, entry);
        }

        if (previous is null)
        {
            return;
        }

        // Treats the character as in automation if the client bot or any area automation was
        // active in either the old or the new snapshot. A stop that happens inside this update
        // still counts.
        var inAutomation = previous.BotRunning || current.BotRunning ||
                           (previous.Boi?.Active ?? false) || (current.Boi?.Active ?? false) ||
                           (previous.Hwt?.Active ?? false) || (current.Hwt?.Active ?? false) ||
                           (previous.Styria?.Active ?? false) || (current.Styria?.Active ?? false);

        // Leaving the game counts as a drop only when the client is not loading, which excludes
        // loading screens. Outside automation nothing is reported. The early return skips the
        // death and stop checks for this update.
        if (previous.InGame && !current.InGame && !current.Loading)
        {
            if (inAutomation)
            {
                _dropped[entry.Id] = DateTime.UtcNow;
                Notify(TelegramEvent.Disconnected, entry, Localization.Loc.Get("TgDetDropped"));
            }

            return;
        }

        if (inAutomation && previous.InGame && current.InGame && previous.Alive && !current.Alive)
        {
            // A death inside an automation area gets its own kind; either way the current location
            // becomes the detail.
            var inside = (current.Boi?.Inside ?? false) || (current.Hwt?.Inside ?? false) ||
                         (current.Styria?.Inside ?? false);
            Notify(inside ? TelegramEvent.DeathAutomation : TelegramEvent.Death, entry, current.Location);
        }

        // A client bot stop is reported only when the character is still in game and connected, at
        // least AutomationStopWindow after an automation stop, and no automation is active now or
        // in either snapshot. This leaves only stops the bot or the user caused directly.
        if (previous.BotRunning && !current.BotRunning && current.InGame && current.Connected &&
            DateTime.UtcNow - instance.AutomationStopAt >= AutomationStopWindow &&
            !_inAutomation(entry) &&
            !((previous.Boi?.Active ?? false) || (current.Boi?.Active ?? false) ||
              (previous.Hwt?.Active ?? false) || (current.Hwt?.Active ?? false) ||
              (previous.Styria?.Active ?? false) || (current.Styria?.Active ?? false)))
        {
            Notify(current.BotStoppedByUser ? TelegramEvent.StoppedUser : TelegramEvent.StoppedSelf,
                entry, current.Location);
        }
    }

    /// <summary>Incoming chat, filtered by the per-character chat selection and event settings.</summary>
    private void OnChats(CharacterEntry entry, Protocol.ChatLine[] chats)
    {
        // Uses one settings copy for the whole batch, so a concurrent Apply cannot change the
        // filter midway.
        var config = _notifier.Config;

        if (!config.Enabled || !config.ChatCharacters.Contains(entry.Id))
        {
            return;
        }

        // Our own accounts: without their names, messages between our own characters
        // would be copied back into Telegram.
        HashSet<string>? ownNicks = null;

        foreach (var chat in chats)
        {
            var kind = chat.Kind switch
            {
                "private" => TelegramEvent.ChatPrivate,
                "party" => TelegramEvent.ChatParty,
                "guild" => TelegramEvent.ChatGuild,
                "union" => TelegramEvent.ChatUnion,
                "global" => TelegramEvent.ChatGlobal,
                "stall" => TelegramEvent.ChatStall,
                // Unique events: not messages, but the same character selection and Telegram chat.
                // ChatOwnMessages does not apply – these are monster events, not people.
                "unique.appeared" => TelegramEvent.UniqueAppeared,
                "unique.killed" => TelegramEvent.UniqueKilled,
                _ => (TelegramEvent?)null
            };

            // Unique events skip this method's IsOn check and own-nick filter.
            // TelegramNotifier.Notify still applies the enabled, IsOn and cooldown checks.
            if (kind == TelegramEvent.UniqueAppeared)
            {
                Notify(TelegramEvent.UniqueAppeared, entry, chat.Text);
                continue;
            }

            if (kind == TelegramEvent.UniqueKilled)
            {
                // When the killer is unknown (Sender "???") only report that the unique is gone.
                Notify(TelegramEvent.UniqueKilled, entry, chat.Sender is "???" or "" or null
                    ? Localization.Loc.Format("TgDetUniqueGone", chat.Text)
                    : Localization.Loc.Format("TgDetUniqueKilled", chat.Sender, chat.Text));
                continue;
            }

            // Chat kinds not in the map are dropped, as are kinds switched off in the settings.
            if (kind is not { } tgKind || !config.IsOn(tgKind))
            {
                continue;
            }

            if (!config.ChatOwnMessages && !string.IsNullOrEmpty(chat.Sender))
            {
                // Built at most once per batch and only when a message needs the check, matching
                // nicks case-insensitively.
                ownNicks ??= new(_entries().Select(e => e.Nick),
                    StringComparer.OrdinalIgnoreCase);

                if (ownNicks.Contains(chat.Sender))
                {
                    continue;
                }
            }

            Notify(tgKind, entry, chat.Sender + ": " + chat.Text);
        }
    }

        /// <summary>
        /// A user exit records its time and sends nothing. A requested exit only clears any pending
        /// drop. All other exit kinds are treated as a drop, so a later return to the game within
        /// ReconnectWindow reports Reconnected.
        /// </summary>
        private void OnExited(BotInstance instance, Protocol.BotStatus? last, BotExitKind kind)
        {
            var entry = instance.Entry;

            if (kind == BotExitKind.ByUser)
            {
                _dropped.Remove(entry.Id);
                _closedByUser[entry.Id] = DateTime.UtcNow;
                return;
            }

            if (kind == BotExitKind.Requested)
            {
                _dropped.Remove(entry.Id);

                // Only reported when the character was actually in the game.
                if (last is { InGame: true })
                {
                    // A requested close before the character entered the game sends nothing.
                    Notify(TelegramEvent.PlannedClose, entry);
                }

                return;
            }

            _dropped[entry.Id] = DateTime.UtcNow;

            Notify(TelegramEvent.Disconnected, entry,
                Localization.Loc.Get(kind == BotExitKind.Hung ? "TgDetHung" : "TgDetClosed"));
        }

        private void Notify(TelegramEvent kind, CharacterEntry entry, string? detail = null) =>
            _notifier.Notify(kind, entry.Id, entry.Nick, entry.Server, detail);

    /// <summary>
    /// Boi milestones carry no character, so the cooldown key is the formatted detail. Example:
    /// round 3 of 10 and round 4 of 10 produce different details and so different keys, and neither
    /// suppresses the other.
    /// </summary>
    private void OnBoiMilestone(BoiMilestone milestone, int value, int total)
    {
        var (kind, detail) = milestone switch
        {
            BoiMilestone.Started => (TelegramEvent.BoiStarted, Localization.Loc.Format("TgDetRound", value, total)),
            BoiMilestone.RoundDone => (TelegramEvent.BoiRound, Localization.Loc.Format("TgDetRound", value, total)),
            BoiMilestone.Finished => (TelegramEvent.BoiFinished, Localization.Loc.Format("TgDetRuns", value, total)),
            _ => (TelegramEvent.BoiStopped, Localization.Loc.Format("TgDetRound", value, total))
        };

        _notifier.Notify(kind, null, null, null, detail);
    }

    /// <summary>
    /// Hwt and Styria report through BoiMilestone values too. Any value other than the three listed
    /// maps to the stopped kind.
    /// </summary>
    private void OnMilestone(BoiMilestone milestone, string text, TelegramEvent started,
        TelegramEvent round, TelegramEvent finished, TelegramEvent stopped)
    {
        var kind = milestone switch
        {
            BoiMilestone.Started => started,
            BoiMilestone.RoundDone => round,
            BoiMilestone.Finished => finished,
            _ => stopped
        };

        _notifier.Notify(kind, null, null, null, text);
    }

    private void OnAutomationLog(bool running, HwtLogLevel level, string nick, string text,
        TelegramEvent error, TelegramEvent warning)
    {
        // Only reports while the automation runs. Errors always pass; warnings pass only when they
        // name a character.
        if (!running || (level != HwtLogLevel.Error &&
                         (level != HwtLogLevel.Warning || string.IsNullOrEmpty(nick))))
        {
            return;
        }

        // Looks up the nick case-insensitively among the current entries. When it is not found,
        // the nick itself serves as the cooldown key and no server is shown.
        var entry = string.IsNullOrEmpty(nick)
            ? null
            : _entries().FirstOrDefault(e => string.Equals(e.Nick, nick, StringComparison.OrdinalIgnoreCase));

        if (ClosedByUser(entry?.Id))
        {
            return;
        }

        _notifier.Notify(level == HwtLogLevel.Error ? error : warning, entry?.Id ?? nick, nick, entry?.Server, text);
    }

    private void OnBoiLog(BoiLogEntry line, bool running)
    {
        if (!running || ClosedByUser(line.CharacterId))
        {
            return;
        }

        // Warnings are reported only when they name a character, matching the nick rule for Hwt
        // and Styria. Errors pass even without one.
        if (line.Level == BoiLogLevel.Error)
        {
            _notifier.Notify(TelegramEvent.BoiError, line.CharacterId, line.Nick, line.Server, line.Text);
        }
        else if (line.Level == BoiLogLevel.Warning && line.CharacterId.Length > 0)
        {
            _notifier.Notify(TelegramEvent.BoiWarning, line.CharacterId, line.Nick, line.Server, line.Text);
        }
    }
}
