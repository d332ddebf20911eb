/*
 * Lets one Telegram user drive the manager through inline-button menus, using long polling on a
 * background loop. RunAsync reads the current Telegram settings on each pass, fetches updates with
 * a moving offset, and hands each update in turn to the GUI dispatcher. HandleAsync replies to
 * text with the main menu or a hint, and routes button clicks through ChooseAsync. The screen
 * builders return a text plus rows of (label, callback data) pairs, and action handlers run
 * commands on the bots or coordinators. Every callback string carries this instance's session
 * prefix, and risky actions come back with an "ok:" prefix once the user confirms them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Protocol;

namespace CalviVik.Manager.Services;

/// <summary>
/// Control of OneBot Manager through Telegram commands. Commands are accepted only from the user
/// set as the controller in the Telegram settings.
///
/// Control works with inline buttons. Every message from Telegram is handled on the manager's GUI
/// thread.
/// </summary>
public sealed class TelegramRemote : IDisposable
{
    /// <summary>
    /// Config and Token are read fresh on every loop pass, so changes to the settings apply from
    /// the next poll without a restart.
    /// </summary>
    private readonly TelegramNotifier _notifier;
    /// <summary>
    /// HandleAsync runs through this dispatcher, so all screen building and all calls into the bot
    /// manager and coordinators happen on its thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly BotManager _bots;
    private readonly BoiCoordinator _boi;
    private readonly HwtCoordinator _hwt;
    private readonly StyriaCoordinator _styria;
    /// <summary>
    /// Both delegates are called again each time a screen or lookup needs them, so menus always
    /// reflect the current character and group lists.
    /// </summary>
    private readonly Func<IEnumerable<CharacterEntry>> _entries;
    private readonly Func<IEnumerable<string>> _groups;

    /// <summary>
    /// Cancelled only by Dispose, and it ends the loop for good; each poll gets its own linked
    /// source in _poll.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Set only while GetUpdatesAsync is awaited, so CancelPoll can cut a long poll short instead
    /// of waiting out PollSeconds.
    /// </summary>
    private CancellationTokenSource? _poll;
    /// <summary>
    /// Written by Suspend and Resume callers and read by the polling loop on a thread-pool thread,
    /// hence volatile.
    /// </summary>
    private volatile bool _suspended;
    /// <summary>
    /// Next getUpdates offset; passing it tells Telegram that all updates with lower ids are
    /// handled and need not be sent again.
    /// </summary>
    private long _offset;

    // After a (re)start, messages sent more than 30 seconds before it are ignored.
    private volatile bool _skipWaiting = true;

    // Unix time in seconds; older messages are not considered.
    private long _ignoreBefore = long.MaxValue;

    // Short session ID in callback_data; buttons from older sessions are not accepted.
    private readonly string _session = Guid.NewGuid().ToString("N")[..4];

    /// <summary>
    /// Token whose bot commands were registered successfully; null until the first success, so
    /// registration is tried on the first pass.
    /// </summary>
    private string? _commandsSetFor;

    /// <summary>
    /// MinValue makes the first read error always pass the one-minute throttle in ReportError.
    /// </summary>
    private DateTime _lastErrorShown = DateTime.MinValue;

    /// <summary>
    /// Raised from ReportError, which runs on the polling loop's thread-pool thread rather than on
    /// the dispatcher.
    /// </summary>
    public event Action<string>? Error;

    /// <summary>
    /// Starts polling right away; the loop keeps waiting idle until remote control is enabled and
    /// configured.
    /// </summary>
    public TelegramRemote(TelegramNotifier notifier, System.Windows.Threading.Dispatcher dispatcher, BotManager bots,
        BoiCoordinator boi, HwtCoordinator hwt, StyriaCoordinator styria,
        Func<IEnumerable<CharacterEntry>> entries, Func<IEnumerable<string>> groups)
    {
        _notifier = notifier;
        _dispatcher = dispatcher;
        _bots = bots;
        _boi = boi;
        _hwt = hwt;
        _styria = styria;
        _entries = entries;
        _groups = groups;
        // The task is not kept; the loop stops only through Dispose cancelling _stop.
        Task.Run(RunAsync);
    }

    /// <summary>Pauses reading commands and cancels the long polling now running.</summary>
    public void Suspend()
    {
        // The flag is set before cancelling, so however the interrupted poll ends, the loop's next
        // check sees the suspension and drops any results.
        _suspended = true;
        CancelPoll();
    }

    private void CancelPoll()
    {
        // The loop disposes the poll source in its finally block, which can happen between reading
        // _poll and calling Cancel, so disposal is tolerated here.
        try
        {
            _poll?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Resumes reading commands.</summary>
    public void Resume()
    {
        // Forces the loop to reset _ignoreBefore on its next active pass, so commands sent while
        // suspended are dropped if they are more than 30 seconds older than the resume.
        _skipWaiting = true;
        _suspended = false;
    }

    public void Dispose()
    {
        // Cancelling _stop ends any pending Task.Delay, and CancelPoll interrupts a poll that is
        // running.
        _stop.Cancel();
        CancelPoll();
    }

    private async Task RunAsync()
    {
        // Each pass either waits while control is off, or makes one getUpdates call and handles
        // the whole batch before polling again.
        CancellationToken stop = _stop.Token;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // Config and token are captured once per pass, and the same values are passed to
                // every update in the batch.
                TelegramConfig config = _notifier.Config;
                string token = _notifier.Token;
                // A ControllerId of 0 counts as "no controller set", so nothing is read until a
                // real user id is configured.
                if (_suspended || !config.RemoteControl || string.IsNullOrEmpty(token) || config.ControllerId == 0)
                {
                    // Control is off or not set up, so just wait.
                    _skipWaiting = true;
                    // Cancellation from Dispose throws here and is caught below, which breaks out
                    // of the loop.
                    await Task.Delay(2000, stop).ConfigureAwait(false);
                    continue;
                }
                if (_skipWaiting)
                {
                    // Example: if control becomes active at Unix time 1,000,000, messages dated
                    // before 999,970 are ignored from then on.
                    _ignoreBefore = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 30;
                    _skipWaiting = false;
                }
                // Bot commands are registered once per token and again whenever the token changes.
                // A failed registration is tried again before the next poll.
                if (_commandsSetFor != token &&
                    await TelegramApi.SetCommandsAsync(token, Loc.Get("TgRcMenuCommand")).ConfigureAwait(false))
                {
                    _commandsSetFor = token;
                }

                // Linked to _stop so that Dispose also aborts the request, while CancelPoll can
                // abort just this one.
                CancellationTokenSource poll = CancellationTokenSource.CreateLinkedTokenSource(stop);
                _poll = poll;
                List<JsonElement> updates;
                string? error;
                try
                {
                    (updates, error) = await TelegramApi.GetUpdatesAsync(token, _offset, TelegramApi.PollSeconds, poll.Token)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // _poll is cleared before disposing, so later CancelPoll calls find nothing to
                    // cancel.
                    _poll = null;
                    poll.Dispose();
                }
                // When suspending or stopping, the batch is dropped without moving _offset, so
                // Telegram sends those updates again later. After a resume they are then filtered
                // by date against the new _ignoreBefore.
                if (_suspended || stop.IsCancellationRequested)
                    continue;
                if (error != null)
                {
                    // Timeouts and Telegram server errors are not reported.
                    if (error != "TgErrTimeout" && !error.StartsWith("TgErrOther:5", StringComparison.Ordinal))
                        ReportError(error);
                    // Any read error, reported or not, is followed by a 5 second pause before the
                    // next attempt.
                    await Task.Delay(5000, stop).ConfigureAwait(false);
                    continue;
                }

                foreach (JsonElement update in updates)
                {
                    // The offset moves before handling, so an update whose handler throws is not
                    // fetched again. An update with no id gives 0 here, which still raises the
                    // offset to at least 1.
                    _offset = Math.Max(_offset, UpdateId(update) + 1);
                    JsonElement current = update;
                    try
                    {
                        // InvokeAsync yields the handler's Task wrapped in a dispatcher operation;
                        // Unwrap waits for the handler's full async work, so updates are handled
                        // one at a time and in order.
                        await _dispatcher.InvokeAsync(() => HandleAsync(current, token, config)).Task
                            .Unwrap().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                // Unexpected failures pause the loop for 5 seconds and then retry; Dispose during
                // that pause ends the loop.
                try
                {
                    await Task.Delay(5000, stop).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 when update_id is missing or not a 64-bit integer.
    /// </summary>
    private static long UpdateId(JsonElement update) =>
        update.TryGetProperty("update_id", out JsonElement id) &&
        id.TryGetInt64(out long value)
        ? value : 0;

    /// <summary>Reports a read error, at most once a minute.</summary>
    private void ReportError(string reason)
    {
        // Example: an error at 12:00:00 is shown, one at 12:00:40 is dropped, and one at 12:01:05
        // is shown; the timestamp only moves when something is shown.
        if (DateTime.UtcNow - _lastErrorShown < TimeSpan.FromMinutes(1)) return;
        _lastErrorShown = DateTime.UtcNow;
        try
        {
            // Exceptions from subscribers are swallowed so a faulty handler cannot stop the
            // polling loop.
            Error?.Invoke(Loc.Format("TgRcReadFailed", TelegramApi.Describe(reason)));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Telegram User Id of the sender.</summary>
    private static long FromId(JsonElement element) =>
            element.TryGetProperty("from", out JsonElement from) &&
            from.TryGetProperty("id", out JsonElement id) &&
            id.TryGetInt64(out long value)
            ? value : 0;

    /// <summary>
    /// Returns 0 when the message has no chat id.
    /// </summary>
    private static long ChatIdOf(JsonElement message) =>
        message.TryGetProperty("chat", out JsonElement chat) &&
        chat.TryGetProperty("id", out JsonElement id) &&
        id.TryGetInt64(out long value)
        ? value : 0;

    /// <summary>Chat the last message came from.</summary>
    public (long chatId, string label, long userId)? LastChat { get; private set; }

    /// <summary>
    /// Handles one update on the dispatcher. Text messages get a new message, while button clicks
    /// edit the message that holds the buttons. Updates of any other kind are ignored.
    /// </summary>
    private async Task HandleAsync(JsonElement update, string token, TelegramConfig config)
    {
        if (update.TryGetProperty("message", out JsonElement message))
        {
            (long chatId, string label, long userId)? parsed = TelegramApi.ParseChat(message);
            // LastChat is updated before the controller check, so it records the chat of any
            // sender; a message that cannot be parsed keeps the previous value.
            LastChat = parsed ?? LastChat;

            // Messages from anyone other than the configured controller are dropped without a
            // reply.
            if (FromId(message) != config.ControllerId)
                return;
            // A missing or unreadable date counts as 0, which is always below _ignoreBefore, so
            // such messages are dropped.
            if ((message.TryGetProperty("date", out JsonElement time) &&
                 time.TryGetInt64(out long sent) ? sent : 0) < _ignoreBefore)
                return;

            long chatId = ChatIdOf(message);
            // Only the first word counts. For example "/Menu@SomeBot now" is trimmed, split on the
            // space and the '@' into "/Menu", and lowercased to "/menu".
            string first = (message.TryGetProperty("text", out JsonElement text)
                ? (text.GetString() ?? string.Empty).Trim()
                : string.Empty).Split(' ', '@')[0].ToLowerInvariant();
            // Any other text, including other commands, gets the hint instead of a menu.
            if (first == "/menu" || first == "/start")
            {
                (string menuText, var menuKeyboard) = MainScreen();
                await TelegramApi.SendMenuAsync(token, chatId, Stamp(menuText), menuKeyboard);
            }
            else
                await TelegramApi.SendMenuAsync(token, chatId, Loc.Get("TgRcHint"), null);
            return;
        }

        // Only message and callback_query updates are handled.
        if (!update.TryGetProperty("callback_query", out JsonElement click))
            return;
        string? callbackId = click.TryGetProperty("id", out JsonElement id) ? id.GetString() : null;

        // Only the set controller may use the buttons.
        if (FromId(click) != config.ControllerId || callbackId == null)
            return;
        // The message id is required because every reply to a click edits that message in place;
        // clicks without it are dropped unanswered.
        if (!click.TryGetProperty("message", out JsonElement shownMessage) ||
            !shownMessage.TryGetProperty("message_id", out JsonElement idElement) ||
            !idElement.TryGetInt64(out long messageId))
            return;

        // The reply goes to the chat that shows the clicked message.
        long chat = ChatIdOf(shownMessage);
        string data = click.TryGetProperty("data", out JsonElement payload)
            ? payload.GetString() ?? string.Empty
            : string.Empty;

        // Button from an older session: show the main menu instead of doing the action.
        if (!data.StartsWith(_session + ":", StringComparison.Ordinal))
        {
            // The click is still answered, and the old message is turned into a fresh main menu
            // whose buttons carry the current session.
            await TelegramApi.AnswerCallbackAsync(token, callbackId, Loc.Get("TgRcOld"));
            (string newText, var newKeyboard) = MainScreen();
            await TelegramApi.EditMenuAsync(token, chat, messageId, Stamp(newText), newKeyboard);
            return;
        }

        // Example: data "ab12:0:c:xyz" gives action "0:c:xyz", and the text after the first ':'
        // gives operation "c:xyz". The middle field that Data always writes is skipped here.
        string action = data[(_session.Length + 1)..];
        int separator = action.IndexOf(':');
        string operation = separator < 0 ? action : action[(separator + 1)..];

        (string screenText, var screenKeyboard, string answer) = await ChooseAsync(operation);
        // For pure navigation the answer is null; for actions it is the result line.
        await TelegramApi.AnswerCallbackAsync(token, callbackId, answer);
        // The screen replaces the clicked message rather than posting a new one, so the chat keeps
        // a single live menu per message.
        await TelegramApi.EditMenuAsync(token, chat, messageId, Stamp(screenText), screenKeyboard);
    }

    /// <summary>Adds the update time to the text.</summary>
    private static string Stamp(string text)
    {
        // Uses local time, so every edit, even a refresh of an unchanged screen, produces a
        // different text.
        return $"{text.TrimEnd()}\n\n🕒 {DateTime.Now:HH:mm:ss}";
    }

    /// <summary>Full callback_data for the given action.</summary>
    private string Data(string action) => _session + ":0:" + action;

    /// <summary>
    /// Pairs a button label with its full callback data, so every button carries the session
    /// prefix.
    /// </summary>
    private (string, string) Button(string text, string action) => (text, Data(action));

    /// <summary>
    /// Back button that navigates to the given screen code.
    /// </summary>
    private (string, string) Back(string action) => Button("⬅️ " + Loc.Get("TgRcBack"), action);

    /// <summary>
    /// Returns null when no current character has that id.
    /// </summary>
    private CharacterEntry? Entry(string id) => _entries().FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// Blank names are removed, and the position in this list becomes the group key, so keys depend
    /// on the list order at the time of the click.
    /// </summary>
    private List<string> GroupNames() => _groups().Where(g => !string.IsNullOrWhiteSpace(g)).ToList();

    /// <summary>Group by key: index in the group list, or "u" for ungrouped characters.</summary>
    private (string name, List<CharacterEntry> members) Group(string key)
    {
        // Keys match those produced by Groups and GroupKeyOf; an unknown or out-of-range key
        // yields a null name, which callers treat as "gone".
        List<string> names = GroupNames();
        // "Ungrouped" covers characters whose group is empty or is no longer in the group list.
        if (key == "u")
            return (Loc.Get("Ungrouped"), _entries().Where(e => string.IsNullOrEmpty(e.Group) || !names.Contains(e.Group)).ToList());
        // Example: with names ["A", "B"], key "1" returns "B" and its members, while key "2" fails
        // the range check.
        if (int.TryParse(key, out int i) && i >= 0 && i < names.Count)
            return (names[i], _entries().Where(e => e.Group == names[i]).ToList());
        return (null, new());
    }

    /// <summary>
    /// Every named group is listed, even an empty one, while the "u" entry is added only when at
    /// least one character falls outside all named groups.
    /// </summary>
    private List<(string key, string name, int count)> Groups()
    {
        List<string> names = GroupNames();
        var all = names.Select((name, i) => (key: i.ToString(), name, count: _entries().Count(e => e.Group == name))).ToList();
        int rest = _entries().Count(e => string.IsNullOrEmpty(e.Group) || !names.Contains(e.Group));
        if (rest > 0)
            all.Add(("u", Loc.Get("Ungrouped"), rest));
        return all;
    }

    /// <summary>Icon for the character's state in the manager.</summary>
    private string ManagerIcon(CharacterEntry entry)
    {
        // Green means the manager is watching the bot, red means the user stopped it, and white
        // means anything else.
        BotInstance bot = _bots.Get(entry);
        if (bot.Watched)
            return "🟢";
        return entry.StoppedByUser ? "🔴" : "⚪";
    }

    /// <summary>Line with the character's state.</summary>
    private string StateLine(CharacterEntry entry)
    {
        // Checks are made in order: process not running, no status link, not in game (loading,
        // connecting or offline), then alive or dead.
        BotInstance bot = _bots.Get(entry);
        BotStatus? status = bot.Status;
        string line;
        if (!bot.IsRunning)
            line = Loc.Get("TgRcClosed");
        else if (status == null)
            line = Loc.Get("TgRcNotLinked");
        else if (!status.InGame)
            line = Loc.Get(status.Loading ? "TgRcLoading" : status.Connecting ? "TgRcConnecting" : "TgRcOffline");
        else
            line = Loc.Get(status.Alive ? "TgRcInGame" : "TgRcDead");

        // The automation suffix appears when the bot automation is running, or when it is stopped
        // while in game; it is empty otherwise.
        string automation = status == null ? string.Empty
            : status.BotRunning ? " · " + Loc.Get("TgRcBotRunning")
            : status.InGame ? " · " + Loc.Get(status.BotStoppedByUser ? "TgRcBotStoppedUser" : "TgRcBotStopped")
            : string.Empty;
        return $"{ManagerIcon(entry)} {entry.Nick} – {line}{automation}";
    }

    /// <summary>Main menu.</summary>
    private (string text, List<List<(string, string)>> keyboard) MainScreen(string result = null)
    {
        // Counts characters with an open process, those in game, and those with automation
        // running, for the summary line.
        var entries = _entries().ToList();
        int open = entries.Count(e => _bots.Get(e).IsRunning);
        int ingame = entries.Count(e => { BotStatus? s = _bots.Get(e).Status; return s is { InGame: true }; });
        int auto = entries.Count(e => { BotStatus? s = _bots.Get(e).Status; return s is { BotRunning: true }; });

        var text = new StringBuilder();
        // A result or notice, such as "gone", is shown above the summary.
        if (result != null)
            text.AppendLine(result).AppendLine();
        text.AppendLine("OneBot Manager");
        text.Append(Loc.Format("TgRcSummary", entries.Count, open, ingame, auto));

        // One button per row; the short codes are the screen names that ChooseAsync switches on.
        var keyboard = new List<List<(string, string)>>
        {
            new() { Button("👥 " + Loc.Get("TgRcCharacters"), "cl") },
            new() { Button("📁 " + Loc.Get("TgRcGroups"), "gl") },
            new() { Button("⚙️ " + Loc.Get("TgRcAutomations"), "au") },
            new() { Button("📊 " + Loc.Get("TgRcOverview"), "ov") },
        };
        return (text.ToString(), keyboard);
    }

    /// <summary>Overview of what the open characters are doing.</summary>
    private (string text, List<List<(string, string)>> keyboard) OverviewScreen()
    {
        // Only characters with an open process are listed.
        List<CharacterEntry> open = _entries().Where(e => _bots.Get(e).IsRunning).ToList();
        List<string> names = GroupNames();

        var text = new StringBuilder();
        text.AppendLine("📊 " + Loc.Get("TgRcOverview"));
        if (open.Count == 0)
            text.AppendLine(Loc.Get("TgRcNoneOpen"));
        // Characters are sorted by their group's position in the list, with ungrouped or unknown
        // groups last, then by nick ignoring case.
        foreach (CharacterEntry entry in open
                     .OrderBy(e => { int i = names.IndexOf(e.Group ?? string.Empty); return i >= 0 ? i : int.MaxValue; })
                     .ThenBy(e => e.Nick, StringComparer.OrdinalIgnoreCase))
            text.AppendLine($"{ManagerIcon(entry)} {entry.Nick} – {Activity(entry)}");

        var keyboard = new List<List<(string, string)>>
        {
            new() { Button("🔄 " + Loc.Get("TgRcRefresh"), "ov") },
            new() { Back("m") },
        };
        return (text.ToString(), keyboard);
    }

    /// <summary>What the character is doing right now.</summary>
    private string Activity(CharacterEntry entry)
    {
        // The first matching case wins: not linked, not in game, dead, an active BOI, HWT or
        // Styria run, bot training, tracing a target, then stopped by hand or idle.
        BotStatus? status = _bots.Get(entry).Status;
        if (status == null)
            return Loc.Get("TgRcNotLinked");
        if (!status.InGame)
            return Loc.Get(status.Loading ? "TgRcLoading" : status.Connecting ? "TgRcConnecting" : "TgRcOffline");
        if (!status.Alive)
            return Loc.Get("TgRcDead");

        BoiStatus? boi = status.Boi;
        if (boi is { Active: true })
            return "BOI " + Loc.Get(boi.Inside ? "TgRcActInside" : "TgRcActOnTheWay");
        HwtStatus? hwt = status.Hwt;
        if (hwt is { Active: true })
            return "HWT " + Loc.Get(hwt.Inside ? "TgRcActInside" : "TgRcActOnTheWay");
        StyriaStatus? styria = status.Styria;
        if (styria is { Active: true })
            return "Styria " + Loc.Get(styria.Inside ? "TgRcActInside" : "TgRcActWaiting");

        if (status.BotRunning)
            return !string.IsNullOrEmpty(status.Location)
                ? Loc.Get("TgRcActTraining") + " (" + status.Location + ")"
                : Loc.Get("TgRcActTraining");

        if (!string.IsNullOrEmpty(status.TraceTarget))
            return Loc.Format("TgRcActTrace", status.TraceTarget);
        return Loc.Get(status.BotStoppedByUser ? "TgRcActStoppedByHand" : "TgRcActIdle");
    }

    /// <summary>List of groups as buttons.</summary>
    private (string text, List<List<(string, string)>> keyboard) GroupList(string prefix, string titleKey)
    {
        // The prefix decides where a group button leads: "cg" opens the character list and "g"
        // opens the group actions.
        var keyboard = new List<List<(string, string)>>();
        foreach ((string key, string name, int count) in Groups())
            keyboard.Add(new List<(string, string)> { Button($"📁 {name} ({count})", prefix + ":" + key) });
        keyboard.Add(new List<(string, string)> { Back("m") });
        return (Loc.Get(titleKey), keyboard);
    }

    /// <summary>Characters in the group.</summary>
    private (string text, List<List<(string, string)>> keyboard) CharacterList(string groupKey, string result)
    {
        (string name, var members) = Group(groupKey);
        // A key that no longer matches a group, for example after groups were removed, sends the
        // user back to the main menu with a notice.
        if (name == null)
            return MainScreen(Loc.Get("TgRcGone"));

        var text = new StringBuilder();
        if (result != null)
            text.AppendLine(result).AppendLine();
        text.AppendLine($"📁 {name}");

        var keyboard = new List<List<(string, string)>>();
        foreach (CharacterEntry entry in members)
            text.AppendLine(StateLine(entry));
        if (members.Count == 0)
            text.AppendLine(Loc.Get("TgRcEmpty"));
        // Buttons are placed two per row; for example, five members give rows of 2, 2 and 1.
        foreach (CharacterEntry[] row in members.Chunk(2))
            keyboard.Add(row.Select(e => Button(ManagerIcon(e) + " " + e.Nick, "c:" + e.Id)).ToList());
        keyboard.Add(new List<(string, string)>
        {
            Button("🔄 " + Loc.Get("TgRcRefresh"), "cg:" + groupKey),
            Back("cl"),
        });
        return (text.ToString(), keyboard);
    }

    /// <summary>Character details with actions.</summary>
    private (string text, List<List<(string, string)>> keyboard) CharacterScreen(CharacterEntry entry, string result)
    {
        // Shows server, state, watch state and location (only when in game), plus start/stop,
        // return scroll, terminate and refresh buttons.
        BotInstance bot = _bots.Get(entry);
        BotStatus? status = bot.Status;

        var text = new StringBuilder();
        if (result != null)
            text.AppendLine(result).AppendLine();
        text.AppendLine(string.IsNullOrEmpty(entry.Server) ? entry.Nick : $"{entry.Nick} ({entry.Server})");
        text.AppendLine(StateLine(entry));
        text.AppendLine(Loc.Get(bot.Watched ? "TgRcWatched" : entry.StoppedByUser ? "TgRcStoppedByUser" : "TgRcNotWatched"));
        if (status is { InGame: true } && status.Location is { Length: > 0 } location)
            text.AppendLine(Loc.Format("TgRcLocation", location));

        var keyboard = new List<List<(string, string)>>
        {
            new()
            {
                // A single toggle: stop when automation is running, start otherwise, including
                // when there is no status.
                status is { BotRunning: true } ? Button("⏹ " + Loc.Get("StopBot"), "a:xb:" + entry.Id) : Button("▶️ " + Loc.Get("StartBot"), "a:sb:" + entry.Id),
            },
            new() { Button("📜 " + Loc.Get("UseReturnScroll"), "a:rs:" + entry.Id) },
            new() { Button("💥 " + Loc.Get("Terminate"), "a:tm:" + entry.Id) },
            new()
            {
                Button("🔄 " + Loc.Get("TgRcRefresh"), "c:" + entry.Id),
                Back("cg:" + GroupKeyOf(entry)),
            },
        };
        return (text.ToString(), keyboard);
    }

    private string GroupKeyOf(CharacterEntry entry)
    {
        // Produces the same keys that Group accepts, so the Back button returns to the character's
        // current group list.
        int index = GroupNames().IndexOf(entry.Group ?? string.Empty);
        return index >= 0 ? index.ToString() : "u";
    }

    /// <summary>Group with actions for all its members.</summary>
    private (string text, List<List<(string, string)>> keyboard) GroupScreen(string groupKey, string result)
    {
        (string name, var members) = Group(groupKey);
        if (name == null)
            return MainScreen(Loc.Get("TgRcGone"));

        var text = new StringBuilder();
        if (result != null)
            text.AppendLine(result).AppendLine();
        text.AppendLine($"📁 {name}");
        foreach (CharacterEntry entry in members)
            text.AppendLine(StateLine(entry));

        // Each group action goes through Confirm before it runs.
        var keyboard = new List<List<(string, string)>>
        {
            new() { Button("▶️ " + Loc.Get("StartGroup"), "ga:gs:" + groupKey) },
            new() { Button("⏹ " + Loc.Get("StopGroup"), "ga:gx:" + groupKey) },
            new() { Button("💥 " + Loc.Get("TgRcTerminateGroup"), "ga:gt:" + groupKey) },
            new()
            {
                Button("🔄 " + Loc.Get("TgRcRefresh"), "g:" + groupKey),
                Back("gl"),
            },
        };
        return (text.ToString(), keyboard);
    }

    /// <summary>State of the BOI, HWT and Styria automations.</summary>
    private (string text, List<List<(string, string)>> keyboard) AutomationScreen(string result)
    {
        // BOI gets a detailed state line, while HWT and Styria show running or stopped plus their
        // status text.
        var text = new StringBuilder();
        if (result != null)
            text.AppendLine(result).AppendLine();
        text.AppendLine($"BOI: {BoiState()}");
        text.AppendLine($"HWT: {(_hwt.Progress.Running ? Loc.Get("TgRcAutoRunning") : Loc.Get("TgRcAutoStopped"))}{Detail(_hwt.StatusText)}");
        text.AppendLine($"Styria: {(_styria.Progress.Running ? Loc.Get("TgRcAutoRunning") : Loc.Get("TgRcAutoStopped"))}{Detail(_styria.StatusText)}");

        var keyboard = new List<List<(string, string)>>
        {
            new()
            {
                // Each row shows whichever of start or stop fits the coordinator's current Running
                // state.
                _boi.Progress.Running
                    ? Button("⏹ BOI " + Loc.Get("TgRcStop"), "aa:bx")
                    : Button("▶️ BOI " + Loc.Get("TgRcStart"), "aa:bs"),
            },
            new()
            {
                _hwt.Progress.Running
                    ? Button("⏹ HWT " + Loc.Get("TgRcStop"), "aa:hx")
                    : Button("▶️ HWT " + Loc.Get("TgRcStart"), "aa:hs"),
            },
            new()
            {
                _styria.Progress.Running
                    ? Button("⏹ Styria " + Loc.Get("TgRcStop"), "aa:sx")
                    : Button("▶️ Styria " + Loc.Get("TgRcStart"), "aa:ss"),
            },
            new()
            {
                Button("🔄 " + Loc.Get("TgRcRefresh"), "au"),
                Back("m"),
            },
        };
        return (text.ToString(), keyboard);
    }

    /// <summary>
    /// Adds " – text" only when there is something to show.
    /// </summary>
    private static string Detail(string text) => string.IsNullOrWhiteSpace(text) ? string.Empty : " – " + text;

    private string BoiState()
    {
        // When not running, BOI reports done if its phase is Done, and stopped otherwise.
        BoiProgress progress = _boi.Progress;
        if (!progress.Running)
            return Loc.Get(progress.Phase == BoiPhase.Done ? "TgRcAutoDone" : "TgRcAutoStopped");
        string state = Loc.Get(progress.Paused ? "TgRcAutoPaused" : "TgRcAutoRunning");
        // Round is shown one-based; for example Round 0 with RoundCount 3 is shown as round 1 of
        // 3. The phase label key is "BoiPhase" plus the enum name.
        return $"{state} – {Loc.Format("TgDetRound", progress.Round + 1, _boi.RoundCount)}, {Loc.Get("BoiPhase" + progress.Phase)}";
    }

    /// <summary>Question asking to confirm an action.</summary>
    private (string text, List<List<(string, string)>> keyboard) Confirm(string question, string action, string back)
    {
        // "Yes" sends the same action prefixed with "ok:", and "No" goes back to the screen code
        // given in back.
        var keyboard = new List<List<(string, string)>>
        {
            new() { Button("✅ " + Loc.Get("TgRcYes"), "ok:" + action), Button("❌ " + Loc.Get("TgRcNo"), back) },
        };
        return ("❓ " + question, keyboard);
    }

    /// <summary>Picks the screen or action for the pressed button.</summary>
    private async Task<(string text, List<List<(string, string)>> keyboard, string answer)> ChooseAsync(string data)
    {
        // Example: "ok:a:sb:42" sets confirmed, and the rest splits into ["a", "sb", "42"].
        bool confirmed = data.StartsWith("ok:", StringComparison.Ordinal);
        if (confirmed)
            data = data[3..];
        string[] parts = data.Split(':');
        switch (parts[0])
        {
            case "m":
                return With(MainScreen());
            case "cl":
                return With(GroupList("cg", "TgRcChooseGroup"));
            case "cg":
                if (parts.Length > 1) return With(CharacterList(parts[1], null));
                break;
            case "c":
                if (parts.Length > 1)
                {
                    CharacterEntry? chosen = Entry(parts[1]);
                    return chosen != null ? With(CharacterScreen(chosen, null)) : With(MainScreen(Loc.Get("TgRcGone")));
                }
                break;
            case "gl":
                return With(GroupList("g", "TgRcChooseGroupAction"));
            case "g":
                if (parts.Length > 1) return With(GroupScreen(parts[1], null));
                break;
            case "au":
                return With(AutomationScreen(null));
            case "ov":
                return With(OverviewScreen());
            case "a":
                if (parts.Length > 2)
                    return await CharacterActionAsync(parts[1], parts[2], confirmed);
                break;
            case "ga":
                if (parts.Length > 2)
                    return GroupAction(parts[1], parts[2], confirmed);
                break;
            case "aa":
                if (parts.Length > 1)
                    return AutomationAction(parts[1], confirmed);
                break;
        }
        // Unknown codes, and codes with too few parts, fall back to the main menu.
        return With(MainScreen());
    }

    /// <summary>
    /// Adds the popup answer to a screen; navigation leaves it null.
    /// </summary>
    private static (string, List<List<(string, string)>>, string) With(
        (string text, List<List<(string, string)>> keyboard) screen, string answer = null) =>
        (screen.text, screen.keyboard, answer);

    /// <summary>
    /// Success line such as "✅ label: nick".
    /// </summary>
    private static string Done(string label, string nick) => "✅ " + label + ": " + nick;

    /// <summary>
    /// The error is a localisation key and is turned into text here.
    /// </summary>
    private static string Failed(string label, string nick, string error) =>
        $"❌ {label}: {nick} – {Loc.Get(error)}";

    private async Task<(string, List<List<(string, string)>>, string)> CharacterActionAsync(
        string op, string id, bool confirmed)
    {
        // The character may have been removed since the button was drawn.
        CharacterEntry entry = Entry(id);
        if (entry == null)
            return With(MainScreen(Loc.Get("TgRcGone")));

        string labelKey, command;
        bool ask;
        // All four known operations require confirmation; an unknown operation just redraws the
        // character screen.
        switch (op)
        {
            case "sb": (labelKey, command, ask) = ("StartBot", "bot.start", true); break;
            case "xb": (labelKey, command, ask) = ("StopBot", "bot.stop", true); break;
            case "rs": (labelKey, command, ask) = ("UseReturnScroll", "scroll.return", true); break;
            // Terminate has no command string because it is done through the bot manager directly,
            // not sent to the bot.
            case "tm": (labelKey, command, ask) = ("Terminate", null, true); break;
            default: (labelKey, command, ask) = (null, null, false); break;
        }
        if (labelKey == null)
            return With(CharacterScreen(entry, null));

        string label = Loc.Get(labelKey);
        // The first press only returns the question; the Yes button sends "ok:a:op:id", which
        // comes back here with confirmed set.
        if (ask && !confirmed)
        {
            (string question, var keyboard) = Confirm(
                Loc.Format("TgRcConfirm", label, entry.Nick), "a:" + op + ":" + id, "c:" + id);
            return (question, keyboard, null);
        }

        string result;
        if (op == "tm")
        {
            // Terminate is refused with Err_not_running when no process is open.
            if (!_bots.Get(entry).IsRunning)
                result = Failed(label, entry.Nick, "Err_not_running");
            else
            {
                _bots.Terminate(entry, true);
                result = Done(label, entry.Nick);
            }
        }
        else
        {
            // SendAsync yields null on success, or an error key that Failed localises.
            string error = await _bots.SendAsync(entry, command);
            result = error == null ? Done(label, entry.Nick) : Failed(label, entry.Nick, error);
        }
        // The result appears both above the refreshed screen and as the click answer.
        return With(CharacterScreen(entry, result), result);
    }

    private (string, List<List<(string, string)>>, string) GroupAction(string op, string groupKey, bool confirmed)
    {
        (string name, var members) = Group(groupKey);
        if (name == null)
            return With(MainScreen(Loc.Get("TgRcGone")));

        // Any operation other than "gs" or "gt" is handled as stop.
        bool start = op == "gs";
        bool terminate = op == "gt";
        string label = Loc.Get(start ? "StartGroup" : terminate ? "TgRcTerminateGroup" : "StopGroup");
        if (!confirmed)
        {
            (string question, var keyboard) = Confirm(
                Loc.Format("TgRcConfirm", label, name), "ga:" + op + ":" + groupKey, "g:" + groupKey);
            return (question, keyboard, null);
        }

        string result;
        if (start)
        {
            // The starts are launched without waiting, so the reported result means the requests
            // were issued.
            foreach (CharacterEntry entry in members)
                _ = _bots.StartByUserAsync(entry);
            result = Done(label, name);
        }
        else if (terminate)
        {
            // Only members with an open process are terminated, and their nicks are listed in the
            // result.
            var todo = members.Where(e => _bots.Get(e).IsRunning).ToList();
            foreach (CharacterEntry entry in todo)
                _bots.Terminate(entry, true);
            result = todo.Count == 0
                ? Failed(label, name, "Err_not_running")
                : Done(label, name + " (" + string.Join(", ", todo.Select(e => e.Nick)) + ")");
        }
        else
        {
            // Stop is requested for every member, whether or not it is running.
            foreach (CharacterEntry entry in members)
                _bots.StopByUser(entry);
            result = Done(label, name);
        }
        return With(GroupScreen(groupKey, result), result);
    }

    private (string, List<List<(string, string)>>, string) AutomationAction(string op, bool confirmed)
    {
        // The first letter picks the automation and the second decides start or stop; for example
        // "hx" means HWT stop.
        string what = op[0] switch { 'b' => "BOI", 'h' => "HWT", _ => "Styria" };
        bool start = op.Length > 1 && op[1] == 's';
        string label = what + " " + Loc.Get(start ? "TgRcStart" : "TgRcStop");

        if (!confirmed)
        {
            (string question, var keyboard) = Confirm(
                Loc.Format("TgRcConfirmAuto", label), "aa:" + op, "au");
            return (question, keyboard, null);
        }

        string error = null;
        // The full code picks the call; an unknown code does nothing and reports success.
        switch (op)
        {
            case "bs":
            {
                // Only the first message BOI sends during Start is kept, and the handler is always
                // removed again in the finally block.
                string said = null;
                void Relay(string text)
                {
                    if (said == null) said = text;
                }
                _boi.Message += Relay;
                try { _boi.Start(true); }
                finally { _boi.Message -= Relay; }
                // If BOI did not start, the first message it sent is returned as the error.
                if (!_boi.Progress.Running)
                    error = said ?? Loc.Get("TgRcNotStarted");
                break;
            }
            case "bx":
                _boi.Stop();
                break;
            case "hs":
                // HWT and Styria Start return an error text, or null when they started.
                error = _hwt.Start();
                break;
            case "hx":
                _hwt.Stop(true);
                break;
            case "ss":
                error = _styria.Start();
                break;
            case "sx":
                _styria.Stop();
                break;
        }

        // The result line is shown above the refreshed automation screen and used as the click
        // answer.
        string result = error == null ? "✅ " + label : "❌ " + label + " – " + error;
        return With(AutomationScreen(result), result);
    }
}
