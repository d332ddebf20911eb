/*
 * Collects notification events from any thread into per-kind buffers and sends each buffer as one
 * Telegram message once its grouping window has passed. Notify filters events by the settings and
 * a per-key cooldown, then appends a formatted line under a lock. A background loop started by the
 * constructor wakes every 500 ms and moves ready buffers through Compose into a bounded outbox. It
 * then drains the outbox with a gap between sends, retries once after a rate-limit reply, and
 * raises Error at most once a minute. Apply swaps the settings and token; Dispose stops the loop.
 */
namespace CalviVik.Manager.Services;

/// <summary>
///     Groups events within <see cref="GroupWindow"/> into one message and sends at most one a second.
///     Telegram allows roughly 1/sec in a chat and 30/sec overall, so a crash across 25 clients must
///     never trigger 25 individual messages.
/// </summary>
public sealed class TelegramNotifier : IDisposable
{
    /// <summary>
    ///     Buffers are capped: without this an unreachable bot or chat (revoked token, removed member)
    ///     would keep every filled buffer forever and grow memory without bound on a busy watcher.
    ///     Over the cap the oldest queued messages are dropped.
    /// </summary>
    private const int MaxQueued = 50;

    /// <summary>
    /// Guards every collection and the settings/token pair; the send loop holds it only while
    /// taking or moving messages, never during a network call.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Per-kind line buffers, keyed by the event kind's name. _groupStarted and _groupKind always
    /// hold the same keys, so MoveReadyGroups can remove all three together.
    /// </summary>
    private readonly Dictionary<string, List<(DateTime at, string text)>> _groups = new();
    private TelegramConfig _config;
    private readonly Dictionary<string, DateTime> _groupStarted = new();
    private readonly Dictionary<string, TelegramEvent> _groupKind = new();
    private readonly Queue<string> _outbox = new();
    /// <summary>
    /// Last accepted time per cooldown key, used by Notify to drop repeats inside CooldownMinutes.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastSent = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _signal = new(0);
    private string _token;
    private DateTime _lastErrorShown = DateTime.MinValue;

    private static readonly TimeSpan GroupWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SendGap = TimeSpan.FromMilliseconds(1100);

    /// <summary>Telegram caps a message at 4096 chars; stay well below it.</summary>
    private const int MaxMessageLength = 3800;
    private const int MaxLineLength = 700;

    public event Action<string>? Error;

    public TelegramNotifier()
    {
        _config = TelegramStore.Load();
        _token = TelegramStore.LoadToken();
        // Starts the send loop without awaiting it; the loop only ends when Dispose cancels _stop.
        _ = Task.Run(RunAsync);
    }

    /// <summary>
    /// Returns a copy, so callers can read or edit the settings without holding the lock or
    /// changing the live instance.
    /// </summary>
    public TelegramConfig Config { get { lock (_lock) return _config.Copy(); } }
    public bool HasToken { get { lock (_lock) return !string.IsNullOrEmpty(_token); } }

    internal string Token { get { lock (_lock) return _token; } }

    /// <summary>
    /// A null token keeps the stored one, so settings can be saved without re-entering it.
    /// Disabling drops all buffered and queued messages but keeps the cooldown history.
    /// </summary>
    public void Apply(TelegramConfig config, string? token)
    {
        lock (_lock)
        {
            _config = config.Copy();
            if (token != null)
            {
                _token = token;
            }

            if (!_config.Enabled)
            {
                _groups.Clear();
                _groupStarted.Clear();
                _groupKind.Clear();
                _outbox.Clear();
            }
        }
    }

    /// <summary>Queue an event. Safe to call from watcher threads; never blocks or sends synchronously.</summary>
    public void Notify(TelegramEvent kind, string? characterId, string? nick, string? server,
        string? detail = null)
    {
        lock (_lock)
        {
            if (!_config.Enabled || !_config.IsOn(kind) ||
                string.IsNullOrEmpty(_token) || _config.ChatId == 0)
            {
                return;
            }

            var now = DateTime.UtcNow;

            // A crash of many clients at once is one event per character by design.
            // The cooldown is per key of kind+character (or kind+detail); chat events have none.
            var cooldown = _config.CooldownMinutes;
            // Example: with CooldownMinutes 10, a second Disconnected for the same character 4
            // minutes later returns here. The time is recorded before grouping, so a suppressed
            // event never extends its own cooldown.
            if (cooldown > 0 && !TelegramConfig.IsChat(kind))
            {
                // Without a character the detail text becomes part of the key. Events for
                // different characters or with different detail text therefore do not silence each
                // other.
                var cooldownKey = $"{kind}|{characterId ?? detail}";
                if (_lastSent.TryGetValue(cooldownKey, out var sent) &&
                    now - sent < TimeSpan.FromMinutes(cooldown))
                {
                    return;
                }

                _lastSent[cooldownKey] = now;
            }

            // Builds "nick (server)", or just "nick" when there is no server. Empty parts are
            // skipped when joining, so an event with neither nick nor detail yields an empty line.
            var who = string.IsNullOrEmpty(nick)
                ? null
                : string.IsNullOrEmpty(server) ? nick : $"{nick} ({server})";
            var line = string.Join(" – ", new[] { who, detail }.Where(s => !string.IsNullOrEmpty(s)));

            // The first event of a kind opens its group and fixes the window start, so later
            // events join it without extending it: a message leaves about 5 to 5.5 seconds after
            // the first event.
            var bucket = kind.ToString();
            if (!_groups.TryGetValue(bucket, out var lines))
            {
                _groups[bucket] = lines = [];
                _groupStarted[bucket] = now;
                _groupKind[bucket] = kind;
            }

            // Local time is stored here because Compose prints it to the user; the window itself
            // is measured in UTC.
            lines.Add((DateTime.Now, line));
        }
    }

    public void Dispose() => _stop.Cancel();

    private async Task RunAsync()
    {
        var token = _stop.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Polling every 500 ms both releases groups and delays the loop; a cancelled delay
                // throws, which ends the loop through the filter below.
                await Task.Delay(500, token).ConfigureAwait(false);
                MoveReadyGroups();

                // Settings and token are read per message, so an Apply takes effect for messages
                // that are already queued.
                while (TryTake(out var text, out var botToken, out var chatId))
                {
                    var (reason, retryAfter) =
                        await TelegramApi.SendMessageAsync(botToken, chatId, text, token).ConfigureAwait(false);

                    // On a rate-limit reply the loop waits the reported seconds, capped at 60, and
                    // retries exactly once. Only the retry's error is reported.
                    if (retryAfter > 0)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(Math.Min(retryAfter, 60)), token)
                            .ConfigureAwait(false);
                        reason = (await TelegramApi.SendMessageAsync(botToken, chatId, text, token)
                            .ConfigureAwait(false)).Error;
                    }

                    if (reason is not null)
                    {
                        ReportError(reason);
                    }

                    // Every send is followed by SendGap, keeping to one message per second even
                    // across retries and errors.
                    await Task.Delay(SendGap, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Sending must not kill the background loop.
            }
        }
    }

    /// <summary>Move groups whose window elapsed into the send queue, one message per chunk.</summary>
    private void MoveReadyGroups()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // Keys are collected into a list first because the loop below removes entries from the
            // dictionaries it would otherwise be enumerating.
            var ready = _groupStarted.Where(g => now - g.Value >= GroupWindow).Select(g => g.Key).ToList();

            foreach (var key in ready)
            {
                var lines = _groups[key];
                var kind = _groupKind[key];
                _groups.Remove(key);
                _groupStarted.Remove(key);
                _groupKind.Remove(key);

                foreach (var text in Compose(kind, lines))
                {
                    // When the outbox is full, the oldest message is discarded for each new chunk,
                    // so the newest MaxQueued messages survive.
                    while (_outbox.Count >= MaxQueued)
                    {
                        _outbox.Dequeue();
                    }
                    _outbox.Enqueue(text);
                }
            }
        }
    }

    private bool TryTake(out string text, out string botToken, out long chatId)
    {
        lock (_lock)
        {
            botToken = _token;
            chatId = _config.ChatId;
            text = null!;

            // Returning false leaves the outbox intact, so messages wait until a valid token and
            // chat id are present again.
            if (_outbox.Count == 0 || !_config.Enabled || string.IsNullOrEmpty(botToken) || chatId == 0)
            {
                return false;
            }

            text = _outbox.Dequeue();
            return true;
        }
    }

    /// <summary>
    /// The header carries the date of the group's first line, and each row its own time. A group
    /// that is too long is split into several messages that repeat the header.
    /// </summary>
    private static IEnumerable<string> Compose(TelegramEvent kind, List<(DateTime at, string text)> lines)
    {
        var header = $"{Icon(kind)} {Localization.Loc.Get("TgEv" + kind)} · {lines[0].at:dd.MM.yyyy}";
        var sb = new System.Text.StringBuilder(header);
        var included = 0;

        foreach (var (at, text) in lines)
        {
            // One un-splittable 4000-char line (a long chat message) would otherwise push the
            // whole chunk over Telegram's 4096-char cap and the message would be lost entirely.
            var bounded = text.Length > MaxLineLength ? text[..MaxLineLength] + "…" : text;
            var row = $"• {at:HH:mm:ss}{(bounded.Length > 0 ? "  " + bounded : "")}";

            // A new chunk is started only if the current one already holds a row, so every chunk
            // gets at least one row. Example: a 40-char header plus five full 713-char rows, each
            // adding 2 chars for the line break, gives 3615. A sixth row would reach 4330, over
            // 3800, so it opens a second message.
            if (included > 0 && sb.Length + row.Length + 2 > MaxMessageLength)
            {
                yield return sb.ToString();
                sb = new System.Text.StringBuilder(header);
                included = 0;
            }

            sb.AppendLine().Append(row);
            included++;
        }

        yield return sb.ToString();
    }

    private static string Icon(TelegramEvent kind) => kind switch
    {
        TelegramEvent.Disconnected => "🔴",
        TelegramEvent.PlannedClose => "⚪",
        TelegramEvent.Reconnected => "🟢",
        TelegramEvent.StoppedSelf => "⏸\uFE0F",
        TelegramEvent.StoppedUser => "⏹\uFE0F",
        TelegramEvent.Death or TelegramEvent.DeathAutomation => "💀",
        TelegramEvent.BoiStarted or TelegramEvent.HwtStarted or TelegramEvent.StyStarted => "▶\uFE0F",
        TelegramEvent.BoiRound or TelegramEvent.HwtRound or TelegramEvent.StyRound => "🔁",
        TelegramEvent.BoiFinished or TelegramEvent.HwtFinished or TelegramEvent.StyFinished => "🏁",
        TelegramEvent.BoiStopped or TelegramEvent.HwtStopped or TelegramEvent.StyStopped => "⏹\uFE0F",
        TelegramEvent.BoiError or TelegramEvent.HwtError or TelegramEvent.StyError => "❗",
        TelegramEvent.BoiWarning or TelegramEvent.HwtWarning or TelegramEvent.StyWarning => "⚠\uFE0F",
        TelegramEvent.ChatPrivate => "✉\uFE0F",
        TelegramEvent.ChatParty => "👥",
        TelegramEvent.ChatGuild => "🛡\uFE0F",
        TelegramEvent.ChatUnion => "🤝",
        TelegramEvent.ChatGlobal => "📢",
        TelegramEvent.ChatStall => "🏪",
        TelegramEvent.UniqueAppeared => "👹",
        TelegramEvent.UniqueKilled => "⚔\uFE0F",
        _ => "ℹ\uFE0F"
    };

    /// <summary>
    /// Only called from the send loop, so the unlocked timestamp is read and written by one thread.
    /// Suppressed errors are dropped, not counted.
    /// </summary>
    private void ReportError(string reason)
    {
        // Report the same failure at most once a minute.
        if (DateTime.UtcNow - _lastErrorShown < TimeSpan.FromMinutes(1))
        {
            return;
        }
        _lastErrorShown = DateTime.UtcNow;

        try
        {
            // Exceptions from subscribers are swallowed so a faulty UI handler cannot break
            // sending.
            Error?.Invoke(Localization.Loc.Format("TgSendFailed", TelegramApi.Describe(reason)));
        }
        catch (Exception)
        {
        }
    }
}
