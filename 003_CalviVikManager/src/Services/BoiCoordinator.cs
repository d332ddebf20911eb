namespace CalviVik.Manager.Services;

using System.Threading.Tasks;
using System.Windows.Threading;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Protocol;

/// <summary>
/// Runs the BOI arena loop across the planned characters: solo round, party round, then switch.
/// </summary>
public sealed class BoiCoordinator
{
    /// <summary>
    /// The tick period sets the granularity of every limit below: a limit is only checked once per
    /// tick, so it can be overrun by up to 3 s.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan JobResendInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ConnectingLimit = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan LoadingLimit = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan RecoverInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan StartingLimit = TimeSpan.FromMinutes(2);
    private readonly BotManager _bots;
    private readonly Func<IEnumerable<CharacterEntry>> _entries;
    private readonly Func<IEnumerable<string>> _groups;
    private readonly DispatcherTimer _timer;
    private readonly Action _saveManagerConfig;
    private bool _partyStopSent;
    private string _partyLeaderId;
    private bool _dailyResetWaitLogged;
    private readonly Dictionary<string, DateTime> _lastJobSent = [];
    private readonly Dictionary<string, string> _lastJobArgument = [];
    /// <summary>
    /// The signature is "State|Stage|Inside" from WatchStuck. Since is when that signature was
    /// first seen, so any change to one of the three parts restarts the stuck clock.
    /// </summary>
    private readonly Dictionary<string, (string Signature, DateTime Since)> _lastState = [];
    /// <summary>
    /// Holds plain character ids for phase restarts and "training:"-prefixed ids for training
    /// closes, so one terminate is sent per character per phase. NextPhase and the daily reset
    /// clear it.
    /// </summary>
    private readonly HashSet<string> _terminated = [];
    private readonly Dictionary<string, BoiStatus> _debugSeen = [];
    private readonly Dictionary<string, string> _debugState = [];
    private readonly LoginThrottle _logins = new LoginThrottle();
    private readonly HashSet<string> _inGameSinceStart = [];
    /// <summary>
    /// The kind is the stuck login state WatchConnection is timing. A different kind replaces the
    /// entry, so each state gets its own full limit.
    /// </summary>
    private readonly Dictionary<string, (string Kind, DateTime Since)> _lost = [];
    private readonly Dictionary<string, DateTime> _lastRecover = [];
    private string _lastPartyState = string.Empty;
    private DateTime _lastPartyWaitLog;
    private DateTime _lastWaitDebug;
    private static readonly TimeSpan TrainingCommandInterval = TimeSpan.FromSeconds(20);
    private readonly Dictionary<string, DateTime> _offlineSince = [];
    /// <summary>
    /// Keys are "id|ticks of the offline start", so every separate offline spell is logged once.
    /// Keys are never removed.
    /// </summary>
    private readonly HashSet<string> _lostLogged = [];
    private readonly Dictionary<string, int> _retries = [];
    private readonly Dictionary<string, Seen> _seen = [];
    private readonly Dictionary<string, DateTime> _lastTrainingCommand = [];
    private readonly Dictionary<string, DateTime> _trainingIdleSince = [];
    private readonly Dictionary<string, DateTime> _lastInside = [];

    /// <summary>The state of a character seen at the previous tick.</summary>
    private sealed class Seen
    {
        public bool Running;
        public bool InGame;
        public bool Connecting;
        public bool Inside;
        public string Mode = string.Empty;
        public string State = string.Empty;
        public string Message = string.Empty;
        public int Stage;
        public bool Disconnected;
        public bool Loading;
    }

    public BoiCoordinator(Dispatcher dispatcher, BotManager bots, Func<IEnumerable<CharacterEntry>> entries, Func<IEnumerable<string>> groups, Action saveManagerConfig = null)
    {
        _bots = bots;
        _entries = entries;
        _groups = groups;
        _saveManagerConfig = saveManagerConfig;
        File = BoiStore.Load();
        Log = new BoiLog(dispatcher);
        // A stored run in progress keeps its plan. Otherwise the plan is rebuilt from the current
        // selection, which also saves.
        if (!Progress.Running)
        {
            SyncPlan();
        }
        else
        {
            // Timeouts count from this load, not from the stored start, so time spent with the
            // manager closed does not expire a phase.
            Progress.PhaseStarted = DateTime.UtcNow;
        }

        _timer = new DispatcherTimer(TickInterval, DispatcherPriority.Normal, (_, _) => Tick(), dispatcher);
        _timer.Start();
        _bots.Changed += OnBotChanged;
    }

    /// <summary>
    /// Writes one diagnostic line (only while debug logging is on): what the bot reported and
    /// what the characters looked like between the coordinator's own log lines.
    /// </summary>
    private void LogDebug(CharacterEntry entry, string text)
    {
        if (!Config.DebugLog)
        {
            return;
        }

        var log = new BoiLogEntry { Time = DateTime.Now, Text = text };
        if (entry != null)
        {
            var account = Config.Accounts.FirstOrDefault(a => a.CharacterIds.Contains(entry.Id));
            log.CharacterId = entry.Id;
            log.Nick = entry.Nick;
            log.Server = entry.Server;
            log.Round = account == null ? 0 : account.CharacterIds.IndexOf(entry.Id) + 1;
            log.Rounds = RoundCount;
        }

        Log.AddDebug(log);
    }

    /// <summary>A bot's status changed; traces what it reports when it differs from before.</summary>
    private void OnBotChanged(BotInstance instance)
    {
        if (!Config.DebugLog || instance?.Entry == null)
        {
            return;
        }

        var entry = instance.Entry;
        if (!IsPlanned(entry.Id))
        {
            return;
        }

        var status = instance.Status;
        var boi = status?.Boi;
        // A new BoiStatus object is taken as a new report, so its debug lines are written once per
        // report, not once per tick.
        if (boi?.Debug is { Length: > 0 } lines
            && (!_debugSeen.TryGetValue(entry.Id, out var seen) || !ReferenceEquals(seen, boi)))
        {
            _debugSeen[entry.Id] = boi;
            foreach (var line in lines)
            {
                LogDebug(entry, "bot: " + line);
            }
        }

        var description = !instance.IsRunning
            ? "bot closed"
            : !instance.IsConnected || status == null
                ? "bot starting"
                : $"connected {status.Connected}, logging in {status.Connecting}, queue {(string.IsNullOrEmpty(status.Queue) ? "-" : status.Queue)}, in game {status.InGame} ({(string.IsNullOrEmpty(status.Character) ? "-" : status.Character)}), bot {(status.BotRunning ? "running" : "stopped")}, unresponsive {instance.IsUnresponsive}" + (boi != null ? $", BOI {(boi.Active ? "active" : "idle")} {boi.Mode}/{boi.State}, inside {boi.Inside}, stage {boi.Stage}, exhausted {boi.Exhausted}" : "");
        // The status line is only written when its text differs from the last one for that
        // character.
        if (!_debugState.TryGetValue(entry.Id, out var previous) || previous != description)
        {
            _debugState[entry.Id] = description;
            LogDebug(entry, "status: " + description);
        }
    }

    /// <summary>
    /// Whether the character has any place in the arena plan; otherwise a selection toggle
    /// would only flood the debug log without changing anything.
    /// </summary>
    private bool IsPlanned(string id)
    {
        return Config.Accounts.Any(a => a.CharacterIds.Contains(id) || TrainingOf(a.Key)?.CharacterId == id);
    }

    /// <summary>The persisted state.</summary>
    public BoiFile File { get; }

    /// <summary>The run log.</summary>
    public BoiLog Log { get; }

    /// <summary>The configuration.</summary>
    public BoiConfig Config => File.Config;

    /// <summary>The progress.</summary>
    public BoiProgress Progress => File.Progress;

    /// <summary>Raised when the configuration or progress changes.</summary>
    public event Action Changed;

    /// <summary>Raised with a message the user should be shown.</summary>
    public event Action<string> Message;

    /// <summary>Returns whether the character is logged in by another manager (home world tours).</summary>
    public Func<CharacterEntry, bool> UsedElsewhere { get; set; }

    /// <summary>Lists the characters used by home world tours, or null when no tours are available.</summary>
    public Func<List<CharacterEntry>> HwtCharacters { get; set; }

    /// <summary>Starts, or resumes, the run; a run that was paused or stopped continues where it stopped.</summary>
    public void Start(bool byUser = false)
    {
        if (Config.Accounts.Count == 0)
        {
            Message?.Invoke(Loc.Get("BoiNoAccounts"));
            return;
        }

        if (string.IsNullOrWhiteSpace(Config.TownPoint))
        {
            Message?.Invoke(Loc.Get("BoiNoTown"));
            return;
        }

        // A run cannot start while one of its accounts is used by a home world tour.
        var hwtConflicts = (HwtCharacters?.Invoke() ?? [])
            .Where(e => Config.Accounts.Any(a => string.Equals(a.Key, AccountKey(e), StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (hwtConflicts.Count > 0)
        {
            var text = Loc.Format("BoiErrHwtConflict", string.Join(", ", hwtConflicts.Select(e => e.Nick)));
            Message?.Invoke(text);
            LogGeneral(BoiLogLevel.Error, text);
            return;
        }

        // A user started run takes precedence over the user stopped flag, so newly selected
        // characters are not silently skipped by it.
        if (byUser)
        {
            foreach (var entry in PlanEntries().Where(IsSelected))
            {
                // Log it only when there is something to clear, so the log stays quiet.
                if (_bots.AllowAutomaticStart(entry))
                {
                    LogCharacter(entry, BoiLogLevel.Info, Loc.Get("BoiLogUserStopCleared"));
                }
            }

            _saveManagerConfig?.Invoke();
        }

        // A finished run restarts from the first round that still has runs, keeping today's
        // counts.
        if (Progress.Phase == BoiPhase.Done)
        {
            ResumeAfterDone();
        }

        Progress.Running = true;
        Progress.Paused = false;
        if (Progress.Phase == BoiPhase.Switching)
        {
            Progress.PhaseStarted = DateTime.UtcNow;
        }

        // A resumed run whose round characters are not running logs them in again first.
        if (Progress.Phase is BoiPhase.Solo or BoiPhase.Party
            && ActiveCharacters().Any(e => !e.StoppedByUser && !_bots.Get(e).IsRunning))
        {
            NextPhase(BoiPhase.Switching);
            LogGeneral(BoiLogLevel.Info, Loc.Get("BoiLogRelogin"));
        }

        // Transient state is dropped so absence timers and the kept leader start fresh, and jobs
        // go out again at the next tick.
        _lost.Clear();
        _offlineSince.Clear();
        _partyLeaderId = null;
        _lastJobSent.Clear();
        _lastJobArgument.Clear();
        Save();
        // Rounds are 0-based internally and shown 1-based.
        Message?.Invoke(Loc.Format("BoiStarted", Progress.Round + 1));
        LogGeneral(BoiLogLevel.Success, Loc.Format("BoiLogStarted", Progress.Round + 1, RoundCount, Config.TownName, Loc.Get("BoiPhase" + Progress.Phase)));
        RaiseMilestone(BoiMilestone.Started, Progress.Round + 1, RoundCount);
    }

    /// <summary>Raised on a run milestone with a value and its total.</summary>
    public event Action<BoiMilestone, int, int> Milestone;

    /// <summary>Tells any listener that a milestone happened.</summary>
    private void RaiseMilestone(BoiMilestone milestone, int value, int total)
    {
        try
        {
            Milestone?.Invoke(milestone, value, total);
        }
        catch (Exception)
        {
            // A listener that fails must not stop the run.
        }
    }

    /// <summary>Resumes a finished run, clearing what the previous run had recorded.</summary>
    private void ResumeAfterDone()
    {
        var source = Progress;
        var fresh = new BoiProgress();

        // The per-character daily records ride along with the progress, so the new run starts
        // with a clean progress of its own while still knowing what everyone already did today.
        foreach (var (id, character) in source.Characters)
        {
            fresh.Characters[id] = new BoiCharacterProgress
            {
                Solo = character.Solo,
                Party = character.Party,
                SoloExhausted = character.SoloExhausted,
                PartyExhausted = character.PartyExhausted,
                CountedEntries = new List<string>(character.CountedEntries ?? []),
            };
        }

        File.Progress = fresh;

        // Jump straight to the first round that still has runs to do.
        fresh.Round = FirstRoundWithRuns();
        fresh.PhaseStarted = DateTime.UtcNow;
        LogGeneral(BoiLogLevel.Info, Loc.Format("BoiLogResumeRound", fresh.Round + 1, RoundCount));
    }

    /// <summary>The first round any character still has runs to do.</summary>
    private int FirstRoundWithRuns()
    {
        for (var round = 0; round < RoundCount; round++)
        {
            foreach (var account in Config.Accounts)
            {
                // An account with fewer slots than the round yields null and is passed over.
                var id = account.CharacterIds.ElementAtOrDefault(round);
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                var entry = Entry(id);
                if (entry == null || !IsSelected(entry))
                {
                    continue;
                }

                if (!SoloDone(id) || !PartyDone(id))
                {
                    return round;
                }
            }
        }

        // With nothing left anywhere, the run restarts at round 0.
        return 0;
    }

    /// <summary>Keeps the queue as it is but holds the run; the current commands are stopped too.</summary>
    public void Pause()
    {
        if (!Progress.Running)
        {
            return;
        }

        Progress.Paused = true;
        // Pause sends boi.stop without the "now" argument that Stop uses.
        SendToActive("boi.stop");
        Save();
        LogGeneral(BoiLogLevel.Warning, Loc.Get("BoiLogPaused"));
    }

    /// <summary>Continues the held run.</summary>
    public void Resume()
    {
        if (!Progress.Running)
        {
            return;
        }

        Progress.Paused = false;
        // Forgetting the last jobs makes the next tick send them again instead of waiting for the
        // resend interval.
        _lastJobSent.Clear();
        _lastJobArgument.Clear();
        Save();
        LogGeneral(BoiLogLevel.Info, Loc.Get("BoiLogResumed"));
    }

    /// <summary>Stops the run completely; a later start begins from the progress already counted.</summary>
    public void Stop()
    {
        if (!Progress.Running)
        {
            return;
        }

        // The phase and round stay as they are, so Start continues in the same place.
        Progress.Running = false;
        Progress.Paused = false;
        _lost.Clear();
        _offlineSince.Clear();
        SendToActive("boi.stop", "now");
        Save();
        LogGeneral(BoiLogLevel.Warning, Loc.Get("BoiLogStopped"));
        RaiseMilestone(BoiMilestone.Stopped, Progress.Round + 1, RoundCount);
    }

    /// <summary>Clears the progress so the run starts from zero.</summary>
    public void Reset()
    {
        // Only a stopped run can be reset.
        if (Progress.Running)
        {
            return;
        }

        File.Progress = new BoiProgress();

        // Daily totals of the planned characters only — the rest of the day's history is kept.
        var planned = Config.Accounts
            .SelectMany(a => a.CharacterIds)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToHashSet();
        File.Daily ??= new Dictionary<string, BoiDaily>();
        // Daily records of unplanned characters stay. The key list is copied before removing,
        // since the dictionary cannot change while it is being enumerated.
        foreach (var id in File.Daily.Keys.Where(planned.Contains).ToList())
        {
            File.Daily.Remove(id);
        }

        _lost.Clear();
        _offlineSince.Clear();
        _partyLeaderId = null;
        Save();
        LogGeneral(BoiLogLevel.Warning, Loc.Get("BoiLogReset"));
    }

    /// <summary>Turns the detailed debug log on or off.</summary>
    public void SetDebugLog(bool on)
    {
        // Turning debug on twice neither saves nor logs.
        if (Config.DebugLog == on)
        {
            return;
        }

        Config.DebugLog = on;
        Save();
        LogGeneral(BoiLogLevel.Info, Loc.Get(on ? "BoiLogDebugOn" : "BoiLogDebugOff"));
        if (!on)
        {
            // Cleared when turned off, so turning it on again logs every character's current
            // status once.
            _debugSeen.Clear();
            _debugState.Clear();
        }
    }

    /// <summary>Writes the state to disk and tells listeners.</summary>
    public void Save()
    {
        BoiStore.Save(File);
        Changed?.Invoke();
    }

    /// <summary>Returns the character with the identifier, or null.</summary>
    public CharacterEntry Entry(string id)
    {
        return _entries().FirstOrDefault(e => e.Id == id);
    }

    /// <summary>The number of rounds in the plan.</summary>
    public int RoundCount => Math.Max(1, Config.Accounts.Select(a => a.CharacterIds.FindLastIndex(id => !string.IsNullOrEmpty(id)) + 1).DefaultIfEmpty(0).Max());

    /// <summary>Returns whether the character is part of the plan.</summary>
    public bool IsSelected(CharacterEntry entry)
    {
        return Config.Groups.Contains(GroupOf(entry)) && !Config.Excluded.Contains(entry.Id);
    }

    /// <summary>The group of the character, or an empty string when it is ungrouped or the group disappeared.</summary>
    public string GroupOf(CharacterEntry entry)
    {
        return !string.IsNullOrEmpty(entry.Group) && _groups().Contains(entry.Group) ? entry.Group : string.Empty;
    }

    /// <summary>Returns the progress of a character, adding it when missing.</summary>
    public BoiCharacterProgress ProgressOf(string id)
    {
        // Reading progress creates the record, so querying an unknown id adds an empty entry that
        // is saved with the file.
        if (!Progress.Characters.TryGetValue(id, out var progress))
        {
            Progress.Characters[id] = progress = new BoiCharacterProgress();
        }

        return progress;
    }

    /// <summary>The characters of the current round, skipping accounts in another state.</summary>
    public List<CharacterEntry> ActiveCharacters()
    {
        // Accounts that are returning, training or done are left out of the round. An account
        // missing the round's slot adds nobody.
        return Config.Accounts
            .Where(a => StateOf(a.Key) == BoiAccountState.Boi)
            .Select(a => a.CharacterIds.ElementAtOrDefault(Progress.Round))
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(Entry)
            .Where(e => e != null)
            .ToList();
    }

    /// <summary>Every planned character, in any round.</summary>
    private List<CharacterEntry> PlanEntries()
    {
        return Config.Accounts
            .SelectMany(a => a.CharacterIds)
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .Select(Entry)
            .Where(e => e != null)
            .ToList();
    }

    /// <summary>Whether the solo run of the character is finished. A change of date starts a
    /// fresh count, so the limits apply again.</summary>
    public bool SoloDone(string id)
    {
        var progress = ProgressOf(id);
        var daily = DailyOf(id);
        // Any one of these ends the mode. The daily total counts too, so a character that already
        // did its runs in an earlier run today is not sent again.
        return progress.Solo >= Config.RunsPerMode || progress.SoloExhausted || progress.SoloSkipped
            || daily.SoloExhausted || daily.SoloRuns >= Config.RunsPerMode;
    }

    /// <summary>The number of solo runs of the character, from the current round or from today's total.</summary>
    public int SoloCount(string id)
    {
        // The larger of the two wins. Progress 1 and daily 3 show 3, since the daily total also
        // holds runs from earlier runs today.
        return Math.Max(ProgressOf(id).Solo, DailyOf(id).SoloRuns);
    }

    /// <summary>The number of party runs of the character, from the current round or from today's total.</summary>
    public int PartyCount(string id)
    {
        return Math.Max(ProgressOf(id).Party, DailyOf(id).PartyRuns);
    }

    /// <summary>Whether the character is out of solo runs, in the current round or today.</summary>
    public bool SoloUsedUp(string id)
    {
        return ProgressOf(id).SoloExhausted || DailyOf(id).SoloExhausted;
    }

    /// <summary>Whether the character is out of party runs, in the current round or today.</summary>
    public bool PartyUsedUp(string id)
    {
        return ProgressOf(id).PartyExhausted || DailyOf(id).PartyExhausted;
    }

    /// <summary>Why the character has nothing left to do in the mode, in the player's language;
    /// empty when the mode is still being worked on.</summary>
    private string DoneReason(string id, bool party)
    {
        var progress = ProgressOf(id);
        var daily = DailyOf(id);
        // Reasons are checked in a fixed priority: exhausted, then this round's runs, then today's
        // runs, then skipped.
        var runs = party ? progress.Party : progress.Solo;
        var todayRuns = party ? daily.PartyRuns : daily.SoloRuns;
        var limit = Config.RunsPerMode;
        var exhausted = party ? progress.PartyExhausted || daily.PartyExhausted : progress.SoloExhausted || daily.SoloExhausted;
        var skipped = party ? progress.PartySkipped : progress.SoloSkipped;
        if (exhausted)
        {
            return Loc.Get("BoiReasonExhausted");
        }

        if (runs >= limit)
        {
            return Loc.Format("BoiReasonRuns", runs, limit);
        }

        if (todayRuns >= limit)
        {
            return Loc.Format("BoiReasonToday", todayRuns, limit);
        }

        return skipped ? Loc.Format("BoiReasonSkipped", progress.Note) : string.Empty;
    }

    /// <summary>Whether the party run of the character is finished.</summary>
    public bool PartyDone(string id)
    {
        var progress = ProgressOf(id);
        var daily = DailyOf(id);
        return progress.Party >= Config.RunsPerMode || progress.PartyExhausted || progress.PartySkipped
            || daily.PartyExhausted || daily.PartyRuns >= Config.RunsPerMode;
    }

    /// <summary>Returns the daily record of the character, resetting it when a new day started.</summary>
    private BoiDaily DailyOf(string id)
    {
        File.Daily ??= [];
        // The day key is the calendar date at UTC+3. It rolls over at 21:00 UTC whatever
        // DailyResetTime says: 22:30 UTC on the 4th already counts toward the 5th.
        var today = DateTime.UtcNow.AddHours(3).ToString("yyyy-MM-dd");
        // A record from an earlier day is replaced, not cleared, so merely reading a character's
        // counts after midnight starts its day at zero.
        if (!File.Daily.TryGetValue(id, out var daily) || daily.Date != today)
        {
            File.Daily[id] = daily = new BoiDaily { Date = today };
        }

        return daily;
    }

    /// <summary>Whether another account may start logging in now; accounts wait on each other so the server sees one login at a time.</summary>
    private bool LoginTurn()
    {
        return _logins.Turn();
    }

    /// <summary>The arena runs done so far against the planned runs per mode; two modes per character.</summary>
    public (int Done, int Total) Overall()
    {
        var ids = Config.Accounts.SelectMany(a => a.CharacterIds).Where(id => !string.IsNullOrEmpty(id)).ToList();
        // Counts only this run's progress, capped per mode. Ids are not deduplicated. With 4 ids
        // and 5 runs per mode the total is 40.
        var done = ids.Sum(id =>
        {
            var progress = ProgressOf(id);
            return Math.Min(progress.Solo, Config.RunsPerMode) + Math.Min(progress.Party, Config.RunsPerMode);
        });
        return (done, ids.Count * Config.RunsPerMode * 2);
    }

    /// <summary>Whether the character is in game and has confirmed its own session.</summary>
    private bool InGame(CharacterEntry entry)
    {
        var instance = _bots.Get(entry);
        if (!instance.IsConnected || instance.IsUnresponsive)
        {
            return false;
        }

        var status = instance.Status;
        return status is { InGame: true } && IsOwnCharacter(entry, status);
    }

    /// <summary>
    /// Refreshes the arena coin count every character reported in its last status message.
    /// Only characters that are in game and report their own name are counted, so a login
    /// or a closed bot does not overwrite a known count.
    /// </summary>
    /// <returns>Whether any count changed.</returns>
    private bool UpdateArenaCoins()
    {
        // A negative count, or a status without a character name, is not stored, so an unknown
        // value never replaces a known one.
        File.ArenaCoins ??= [];
        var anyChanged = false;
        foreach (var entry in PlanEntries())
        {
            var instance = _bots.Get(entry);
            if (!instance.IsConnected || instance.IsUnresponsive)
            {
                continue;
            }

            var status = instance.Status;
            if (status is not { InGame: true } || status.ArenaCoins < 0 || string.IsNullOrEmpty(status.Character) || !IsOwnCharacter(entry, status))
            {
                continue;
            }

            if (!File.ArenaCoins.TryGetValue(entry.Id, out var known) || known != status.ArenaCoins)
            {
                File.ArenaCoins[entry.Id] = status.ArenaCoins;
                anyChanged = true;
            }
        }

        return anyChanged;
    }

    /// <summary>The last reported arena coin amount of the character, or null when it was never reported.</summary>
    public int? ArenaCoinsOf(string id)
    {
        return File.ArenaCoins != null && File.ArenaCoins.TryGetValue(id, out var coins) ? coins : null;
    }

    /// <summary>Whether the session belongs to the planned character; an empty name in the status is regarded as the same character.</summary>
    private static bool IsOwnCharacter(CharacterEntry entry, BotStatus status)
    {
        // Names are compared trimmed and case-insensitively.
        return string.IsNullOrEmpty(status.Character) || string.Equals(status.Character.Trim(), entry.Nick?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>How long a state of the connection is tolerated before the bot is restarted.</summary>
    private static TimeSpan LimitOf(string kind) => kind switch
    {
        "WrongCharacter" => TimeSpan.Zero,
        "Loading" => LoadingLimit,
        "Connecting" => ConnectingLimit,
        "Starting" => StartingLimit,
        _ => IdleLimit,
    };

    /// <summary>
    /// Restarts the bot of a character that is no longer in game. A character that stays in
    /// a login state, a silently dropped session or a bot that never reported anything back
    /// would otherwise hold up the whole run, so such a stuck state becomes a fresh login.
    /// </summary>
    private void WatchConnection(CharacterEntry entry)
    {
        var instance = _bots.Get(entry);
        var status = instance.Status;
        // A character waiting in a login queue, or one not watched by the manager, is never
        // restarted here. Leaving this state forgets any running clock.
        var watched = instance.Watched && instance.IsRunning && instance.IsConnected && !instance.IsUnresponsive && !InGame(entry) && string.IsNullOrEmpty(status?.Queue);
        if (!watched)
        {
            _lost.Remove(entry.Id);
            return;
        }

        // The state the character is stuck in; switching to another one starts the count over.
        var kind = status != null && status.InGame ? "WrongCharacter"
                 : status != null && status.Loading ? "Loading"
                 : status != null && status.Connecting ? "Connecting"
                 : status != null && status.Connected ? "Loading"
                 : _inGameSinceStart.Contains(entry.Id) ? "Idle" : "Starting";
        // The first sighting of a kind only starts its clock. Even WrongCharacter, with a zero
        // limit, is restarted on the following tick, about 3 s later.
        if (!_lost.TryGetValue(entry.Id, out var since) || since.Kind != kind)
        {
            LogDebug(entry, $"connection watch: not in game ({kind}); restarted after {LimitOf(kind).TotalSeconds:0} s");
            _lost[entry.Id] = (kind, DateTime.UtcNow);
            if (kind == "WrongCharacter")
            {
                LogCharacter(entry, BoiLogLevel.Error, Loc.Format("BoiLogWrongCharacter", status.Character, entry.Nick));
            }

            return;
        }

        if (DateTime.UtcNow - since.Since < LimitOf(kind))
        {
            return;
        }

        // A character is restarted at most once per 2 minutes, even if several limits expire in
        // between.
        if (_lastRecover.TryGetValue(entry.Id, out var recovered) && DateTime.UtcNow - recovered < RecoverInterval)
        {
            // The previous restart did not take effect either; back off instead of spawning
            // a new bot process every tick.
            return;
        }

        _lastRecover[entry.Id] = DateTime.UtcNow;
        // Dropping the entry makes the restarted bot's first state start a new clock.
        _lost.Remove(entry.Id);
        var seconds = (int)(DateTime.UtcNow - since.Since).TotalSeconds;
        var text = kind switch
        {
            "WrongCharacter" => Loc.Format("BoiLogWrongCharacterRestart", entry.Nick),
            "Loading" => Loc.Format("BoiLogLoadingTooLong", seconds / 60),
            "Connecting" => Loc.Format("BoiLogConnectTooLong", seconds / 60),
            "Starting" => Loc.Format("BoiLogStartTooLong", seconds),
            _ => Loc.Format("BoiLogNoReconnect", seconds),
        };
        LogCharacter(entry, BoiLogLevel.Warning, text);
        _bots.Terminate(entry, false);
    }

    /// <summary>Called every <see cref="TickInterval"/>; reads the bot statuses and advances the round.</summary>
    private void Tick()
    {
        if (_bots.ShuttingDown)
        {
            return;
        }

        // Counts are taken first, so the phase step of this same tick sees the runs just reported.
        var changed = CountEntries();
        changed |= UpdateArenaCoins();
        if (Progress.Running)
        {
            ObserveCharacters();
        }
        else
        {
            // While stopped, the last-seen states are dropped, so a later start takes a fresh
            // baseline instead of logging stale changes.
            _seen.Clear();
        }

        // The daily reset runs on its own, so an error of another step does not block it.
        try
        {
            changed |= TickDailyReset();
        }
        catch (Exception error)
        {
            LogGeneral(BoiLogLevel.Error, Loc.Format("BoiLogException", Loc.Get("BoiDailyResetTitle"), error.Message));
        }

        // Background training also runs after the arena run is done.
        if (Progress.Running || Progress.Phase == BoiPhase.Done)
        {
            try
            {
                changed |= TickTraining();
            }
            catch (Exception error)
            {
                LogGeneral(BoiLogLevel.Error, Loc.Format("BoiLogException", Loc.Get("BoiTrainingTitle"), error.Message));
            }
        }

        if (!Progress.Running || Progress.Paused)
        {
            if (changed)
            {
                Save();
            }

            return;
        }

        try
        {
            switch (Progress.Phase)
            {
                case BoiPhase.Switching:
                    changed |= TickSwitching();
                    break;
                case BoiPhase.Solo:
                    changed |= TickSolo();
                    break;
                case BoiPhase.Party:
                    changed |= TickParty();
                    break;
            }
        }
        catch (Exception error)
        {
            Message?.Invoke(error.Message);
            LogGeneral(BoiLogLevel.Error, Loc.Format("BoiLogException", Loc.Get("BoiPhase" + Progress.Phase), error.Message));
        }

        if (changed)
        {
            Save();
        }
        else
        {
            // Listeners are still told each tick, so live bot statuses refresh without writing the
            // file.
            Changed?.Invoke();
        }
    }

    /// <summary>Adds the finished runs reported by the bots to the characters.</summary>
    private bool CountEntries()
    {
        var changed = false;
        foreach (var account in Config.Accounts)
        {
            foreach (var id in account.CharacterIds)
            {
                var entry = Entry(id);
                var boi = entry == null ? null : _bots.Get(entry).Status?.Boi;
                if (boi == null)
                {
                    continue;
                }

                var progress = ProgressOf(id);
                foreach (var record in boi.Entries ?? [])
                {
                    if (string.IsNullOrEmpty(record.Id) || progress.CountedEntries.Contains(record.Id))
                    {
                        continue;
                    }

                    progress.CountedEntries.Add(record.Id);
                    // Any mode other than "party" is counted as solo.
                    if (record.Mode == "party")
                    {
                        progress.Party++;
                        DailyOf(id).PartyRuns++;
                    }
                    else
                    {
                        progress.Solo++;
                        DailyOf(id).SoloRuns++;
                    }

                    changed = true;
                    LogCharacter(entry, BoiLogLevel.Success, Loc.Format("BoiLogEntered", StageText(entry, record.Mode)), record.Mode);
                }

                // Exhaustion applies to the mode the bot reports at that moment and is recorded
                // once per mode. The assignment sets both the flag and changed to true.
                if (boi.Exhausted && boi.Mode == "solo" && !progress.SoloExhausted)
                {
                    changed = progress.SoloExhausted = true;
                    DailyOf(id).SoloExhausted = true;
                    LogCharacter(entry, BoiLogLevel.Warning, Loc.Get("BoiLogExhausted"), "solo");
                }
                else if (boi.Exhausted && boi.Mode == "party" && !progress.PartyExhausted)
                {
                    changed = progress.PartyExhausted = true;
                    DailyOf(id).PartyExhausted = true;
                    LogCharacter(entry, BoiLogLevel.Warning, Loc.Get("BoiLogExhausted"), "party");
                }
            }
        }

        return changed;
    }

    /// <summary>Starts the bots of characters that are not running yet and waits for their login.</summary>
    private bool TickSwitching()
    {
        var active = ActiveCharacters();
        var activeIds = active.Select(e => e.Id).ToHashSet();

        // The characters of arena accounts that do not play in this round, the training
        // character included, are closed so the round's character can log in.
        foreach (var account in Config.Accounts.Where(a => StateOf(a.Key) == BoiAccountState.Boi))
        {
            // The training character is added to the close list unless it is one of the round's
            // slots.
            var owned = account.CharacterIds.ToList();
            var training = TrainingOf(account.Key);
            if (training is { CharacterId: not (null or "") } && !owned.Contains(training.CharacterId))
            {
                owned.Add(training.CharacterId);
            }

            foreach (var id in owned.Where(id => !activeIds.Contains(id)))
            {
                var entry = Entry(id);
                if (entry == null)
                {
                    continue;
                }

                var instance = _bots.Get(entry);
                // Unwatching takes it out of WatchConnection, which only handles watched bots.
                if (instance.Watched)
                {
                    _bots.Unwatch(entry);
                }

                // Terminate is sent once per phase. Once the bot is gone the id is released, so a
                // later round can start it again.
                if (instance.IsRunning && _terminated.Add(entry.Id))
                {
                    LogCharacter(entry, BoiLogLevel.Info, Loc.Format("BoiLogSwitchOut", Progress.Round + 1));
                    _bots.Terminate(entry, false);
                }
                else if (!instance.IsRunning)
                {
                    // The bot is gone again, so a later round may start it once more.
                    _terminated.Remove(entry.Id);
                }
            }
        }

        // The arena plan does not touch a character that is closed by hand in the character
        // view; its runs are marked as skipped so the run moves on.
        foreach (var entry in active.Where(e => e.StoppedByUser))
        {
            var progress = ProgressOf(entry.Id);
            // Logged once. After both flags are set the check is false.
            if (!progress.SoloSkipped || !progress.PartySkipped)
            {
                progress.SoloSkipped = progress.PartySkipped = true;
                progress.Note = Loc.Get("BoiNoteStoppedByUser");
                LogCharacter(entry, BoiLogLevel.Warning, Loc.Get("BoiLogStoppedByUserSkip"));
            }
        }

        active = active.Where(e => !e.StoppedByUser).ToList();
        foreach (var entry in active)
        {
            // Another running character of the same account blocks the login until it has closed.
            if (AccountEntries(AccountKey(entry)).Any(e => e.Id != entry.Id && _bots.Get(e).IsRunning))
            {
                // Another character of the same account is still running, so its connection
                // is released first; two characters cannot be logged into the same account
                // at once.
                continue;
            }

            var instance = _bots.Get(entry);
            if (!instance.Watched)
            {
                // LoginTurn spaces out logins across accounts, so a character not yet started may
                // wait several ticks here.
                if (!LoginTurn())
                {
                    continue;
                }

                LogCharacter(entry, BoiLogLevel.Info, Loc.Get("BoiLogSwitchIn"));

                // The character logs in with its BOI profile.
                AutomationProfiles.SetStartProfile(entry, BoiProfile(entry));
                _bots.StartAsync(entry, false);
                continue;
            }

            WatchConnection(entry);
        }

        // With no active characters the list is empty and the run goes straight to solo.
        var waiting = active.Where(e => !InGame(e)).ToList();
        if (waiting.Count == 0)
        {
            return NextPhase(BoiPhase.Solo);
        }

        // The debug wait line is written at most every 30 s.
        if (Config.DebugLog && DateTime.UtcNow - _lastWaitDebug >= TimeSpan.FromSeconds(30))
        {
            _lastWaitDebug = DateTime.UtcNow;
            LogDebug(null, $"round {Progress.Round + 1}: waiting for the login of {string.Join(", ", waiting.Select(e => e.Nick + " (" + DescribeConnection(e) + ")"))}, {(int)(DateTime.UtcNow - Progress.PhaseStarted).TotalSeconds} s of {Config.LoginTimeoutMinutes} min");
        }

        // The login limit counts from when the switching phase started, not from each character's
        // own start.
        if (DateTime.UtcNow - Progress.PhaseStarted < TimeSpan.FromMinutes(Config.LoginTimeoutMinutes))
        {
            return false;
        }

        // A character that never logged in must not stop the whole arena season; it is
        // marked as skipped and left alone.
        foreach (var entry in waiting)
        {
            var waitProgress = ProgressOf(entry.Id);
            waitProgress.PartySkipped = waitProgress.SoloSkipped = true;
            waitProgress.Note = Loc.Get("BoiNoteNoLogin");
            Message?.Invoke(Loc.Format("BoiSkipped", entry.Nick));
            LogCharacter(entry, BoiLogLevel.Error, Loc.Format("BoiLogLoginTimeout", Config.LoginTimeoutMinutes, DescribeConnection(entry)));
        }

        return NextPhase(BoiPhase.Solo);
    }

    /// <summary>Runs the solo arena of every character of the round and moves on when all of them are done.</summary>
    private bool TickSolo()
    {
        var active = ActiveCharacters();
        var changed = false;
        foreach (var entry in active)
        {
            if (!InGame(entry))
            {
                WatchConnection(entry);
                continue;
            }

            if (SoloDone(entry.Id))
            {
                continue;
            }

            var progress = ProgressOf(entry.Id);
            // Remaining comes from this round's count and is clamped to 0 in Arguments. With 5 per
            // mode and 2 done it sends remaining=3.
            var arguments = Arguments("solo", Config.RunsPerMode - progress.Solo, null, null);
            // A training bot still running would work against the arena job, so it is stopped
            // first. StopTrainingBot throttles itself.
            StopTrainingBot(entry);
            if (!InBoiProfile(entry))
            {
                // The profile was not loaded yet; the job is sent once the loading finished,
                // so the bot does not jump with a profile it was not started with.
                continue;
            }

            SendJob(entry, arguments);
            changed |= WatchStuck(entry);
        }

        // The phase moves on once every solo run is done; a character that is inside its
        // arena at that moment keeps fighting there first.
        var everyoneDone = active.All(e => SoloDone(e.Id));
        var inside = active.Where(InsideSolo).ToList();
        if (everyoneDone && inside.Count == 0)
        {
            SendToActive("boi.stop");
            return NextPhase(BoiPhase.Party) || changed;
        }

        if (everyoneDone)
        {
            var text = Loc.Format("BoiLogWaitSoloInside", string.Join(", ", inside.Select(e => e.Nick)));
            // The shared last-state text keeps this wait line from repeating. NextPhase clears it.
            if (_lastPartyState != text)
            {
                _lastPartyState = text;
                LogGeneral(BoiLogLevel.Info, text);
            }

            return changed;
        }

        if (DateTime.UtcNow - Progress.PhaseStarted < TimeSpan.FromMinutes(Config.SoloTimeoutMinutes))
        {
            return changed;
        }

        // The solo phase times out, but not while a character is still inside its arena;
        // the phase ends once the arena is left.
        if (active.Any(InsideSolo))
        {
            return changed;
        }

        foreach (var entry in active.Where(e => !SoloDone(e.Id)))
        {
            var soloProgress = ProgressOf(entry.Id);
            soloProgress.SoloSkipped = true;
            soloProgress.Note = Loc.Get("BoiNoteTimeout");
            Message?.Invoke(Loc.Format("BoiSkipped", entry.Nick));
            LogCharacter(entry, BoiLogLevel.Error, Loc.Format("BoiLogPhaseTimeout", Loc.Get("BoiPhaseSolo"), Config.SoloTimeoutMinutes, DescribeJob(entry)), "solo");
        }

        SendToActive("boi.stop");
        return NextPhase(BoiPhase.Party);
    }

    /// <summary>Forms the round party and runs it; the party is held together for the whole round.</summary>
    private bool TickParty()
    {
        var active = ActiveCharacters();
        var needing = active.Where(e => !PartyDone(e.Id)).ToList();
        var changed = false;
        if (needing.Count == 0)
        {
            // Every party run is done, but the last member may still be inside its party arena;
            // the bot keeps party characters there while it still has jobs.
            if (active.Any(InPartyRun))
            {
                return changed;
            }

            SendToActive("boi.stop");
            return NextRound(Loc.Format("BoiRoundAllPartyDone", string.Join(", ", active.Select(e => e.Nick + ": " + DoneReason(e.Id, true)))));
        }

        // A character that is still inside a party arena stays in the party. A member that
        // is out of game is waited for a while, so a slow login does not end the run.
        var members = active.Where(e => !PartyDone(e.Id) || InPartyRun(e)).ToList();
        // ReallyLost starts each absent member's timer as a side effect. Until LostLimit passes,
        // an out-of-game member still counts as joined.
        var joined = members.Where(e => !ReallyLost(e)).ToList();
        // A party of one cannot fight, so a single joined member with nobody in a party arena ends
        // the party phase.
        if (joined.Count <= 1 && !active.Any(InPartyRun))
        {
            // Every other member is lost, so there is nobody to fight together with; the
            // remaining party runs are skipped.
            if (WaitForPartyRuns(active))
            {
                return changed;
            }

            foreach (var entry in needing)
            {
                var progress = ProgressOf(entry.Id);
                progress.PartySkipped = true;
                progress.Note = Loc.Get("BoiNotePartyAlone");
                LogCharacter(entry, BoiLogLevel.Warning, Loc.Get("BoiLogPartyAlone"), "party");
            }

            SendToActive("boi.stop");
            var finished = active.Where(e => !needing.Contains(e)).Select(e => e.Nick + ": " + (ReallyLost(e) ? Loc.Get("BoiReasonLost") : DoneReason(e.Id, true)));
            return NextRound(Loc.Format("BoiRoundPartyAlone", string.Join(", ", needing.Select(e => e.Nick)), string.Join(", ", finished)));
        }

        // If every member is lost, the leader is still chosen from all members so the party state
        // can be logged.
        var leader = PartyLeader(joined.Count > 0 ? joined : members);
        // memberNicks holds only joined members other than the leader. Lost members are left out
        // of the job argument.
        var memberNicks = joined.Where(e => e.Id != leader.Id).Select(e => e.Nick).ToList();
        LogPartyState(leader, joined);
        // Past the timeout no new party jobs are sent, but the phase waits until nobody is inside
        // an arena.
        var timedOut = DateTime.UtcNow - Progress.PhaseStarted >= TimeSpan.FromMinutes(Config.PartyTimeoutMinutes);
        if (timedOut && !_partyStopSent)
        {
            // Only once. Stopping on every tick would repeat the command while the character
            // is still unwinding back to its town.
            _partyStopSent = true;
            SendToActive("boi.stop");
        }

        // Out-of-game characters are brought back into the game.
        foreach (var entry in active.Where(e => !needing.Contains(e) && !InGame(e)))
        {
            WatchConnection(entry);
        }

        foreach (var entry in needing)
        {
            if (!InGame(entry))
            {
                WatchConnection(entry);
            }
            else if (!InsideSolo(entry) && !timedOut)
            {
                var progress = ProgressOf(entry.Id);
                // The size sent is clamped to 1 through 8: 0 becomes 1 and 12 becomes 8.
                var arguments = Arguments("party", Config.RunsPerMode - progress.Party, leader.Nick, string.Join(",", memberNicks), Math.Clamp(Config.PartySize, 1, 8));
                StopTrainingBot(entry);
                if (!InBoiProfile(entry))
                {
                    // Same as in the solo round: the loading has to finish first.
                    continue;
                }

                SendJob(entry, arguments);
                changed |= WatchStuck(entry);
            }
        }

        if (DateTime.UtcNow - Progress.PhaseStarted < TimeSpan.FromMinutes(Config.PartyTimeoutMinutes))
        {
            return changed;
        }

        // The timeout does not end the phase while a member is inside an arena; the phase
        // ends once every member left it.
        if (active.Any(e => InBoiLive(e)?.Inside == true))
        {
            if (DateTime.UtcNow - _lastPartyWaitLog >= TimeSpan.FromMinutes(10))
            {
                _lastPartyWaitLog = DateTime.UtcNow;
                LogGeneral(BoiLogLevel.Warning, Loc.Format("BoiLogPartyStillWaiting", (int)(DateTime.UtcNow - Progress.PhaseStarted).TotalMinutes, _lastPartyState));
            }

            return changed;
        }

        foreach (var entry in needing)
        {
            var progress = ProgressOf(entry.Id);
            progress.PartySkipped = true;
            progress.Note = Loc.Get("BoiNoteTimeout");
            Message?.Invoke(Loc.Format("BoiSkipped", entry.Nick));
            LogCharacter(entry, BoiLogLevel.Error, Loc.Format("BoiLogPhaseTimeout", Loc.Get("BoiPhaseParty"), Config.PartyTimeoutMinutes, DescribeJob(entry)), "party");
        }

        SendToActive("boi.stop");
        return NextRound(Loc.Format("BoiRoundPartyTimeout", Config.PartyTimeoutMinutes));
    }

    /// <summary>Whether the character is standing in a solo arena right now.</summary>
    private bool InsideSolo(CharacterEntry entry)
    {
        var boi = InBoiLive(entry);
        return boi is { Inside: true, Mode: "solo" };
    }

    /// <summary>The BOI automation status of a running, connected bot.</summary>
    private BoiStatus InBoiLive(CharacterEntry entry)
    {
        var instance = _bots.Get(entry);
        return instance.IsRunning && instance.Status is { Connected: true } status ? status.Boi : null;
    }

    /// <summary>Writes where every party member stands and who the leader is, once per change.</summary>
    private void LogPartyState(CharacterEntry leader, List<CharacterEntry> joined)
    {
        // The party list comes from the leader's own status, and only while the leader is in game.
        // Otherwise every member shows as missing.
        var inParty = InGame(leader) ? _bots.Get(leader).Status?.PartyMembers ?? [] : [];
        var expected = joined.Select(e => e.Nick).ToList();
        var missing = expected.Where(n => !inParty.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
        var wrong = inParty.Where(n => !expected.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
        var inside = joined.Where(InsideSolo).Select(e => e.Nick).ToList();
        var offline = joined.Where(e => !InGame(e)).Select(e => e.Nick).ToList();
        string Names(IEnumerable<string> names) => names.Any() ? string.Join(", ", names) : "-";
        var insideParty = _bots.Get(leader).Status?.Boi is { Inside: true, Mode: "party" };
        // The stage shown is the lowest capped party count plus one. With counts 2 and 4 of 5 it
        // shows 3/5.
        var stage = joined.Min(e => Math.Min(ProgressOf(e.Id).Party, Config.RunsPerMode)) + 1;
        var ready = missing.Count == 0 && wrong.Count == 0 && offline.Count == 0 && inside.Count == 0;
        var state = insideParty ? Loc.Get("BoiPartyInside")
                  : !InGame(leader) ? Loc.Format("BoiPartyLeaderOffline", leader.Nick)
                  : inside.Count > 0 ? Loc.Format("BoiPartyWaitSolo", Names(inside))
                  : offline.Count > 0 ? Loc.Format("BoiPartyWaitOffline", Names(offline))
                  : wrong.Count > 0 ? Loc.Format("BoiPartyWrong", Names(wrong))
                  : missing.Count > 0 ? Loc.Format("BoiPartyMissing", Names(missing))
                  : Loc.Format("BoiPartyReady", expected.Count);
        var text = Loc.Format("BoiLogPartyState", stage, Config.RunsPerMode, leader.Nick, $"{inParty.Length}/{expected.Count}", Names(expected), Names(inParty), Names(missing), Names(wrong), state);
        // Logged only when the whole text changes, so an unchanged party stays quiet between
        // ticks.
        if (text == _lastPartyState)
        {
            return;
        }

        _lastPartyState = text;

        LogGeneral(ready || insideParty ? BoiLogLevel.Success : BoiLogLevel.Info, text);
    }

    /// <summary>How long a party member may be out of game before it counts as lost.</summary>
    private TimeSpan LostLimit => TimeSpan.FromMinutes(Math.Clamp(Config.LostMinutes, 1, 60));

    /// <summary>Whether the character is inside a party arena right now.</summary>
    private bool InPartyRun(CharacterEntry entry)
    {
        var boi = InBoiLive(entry);
        return boi is { Inside: true, Mode: "party" };
    }

    /// <summary>Whether the character counts as part of the party: in game, or still loading back into one.</summary>
    private bool Present(CharacterEntry entry)
    {
        if (InGame(entry))
        {
            return true;
        }

        var instance = _bots.Get(entry);
        // A member loading back into the game counts as present, so a map load or relog does not
        // start the lost timer.
        return instance.IsConnected && !instance.IsUnresponsive && instance.Status is { Loading: true };
    }

    /// <summary>Whether the character has been out of the party for so long that it counts as lost.</summary>
    private bool ReallyLost(CharacterEntry entry)
    {
        if (Present(entry))
        {
            _offlineSince.Remove(entry.Id);
            return false;
        }

        if (!_offlineSince.TryGetValue(entry.Id, out var since))
        {
            _offlineSince[entry.Id] = since = DateTime.UtcNow;
            LogDebug(entry, $"party: out of game, waited for {LostLimit.TotalMinutes:0} min before the party goes on without it");
        }

        if (DateTime.UtcNow - since < LostLimit)
        {
            return false;
        }

        // A character that was gone for several minutes is logged only once, so the run log
        // does not end up with a repeating entry on every waiting tick.
        var key = entry.Id + "|" + since.Ticks;
        if (_lostLogged.Add(key))
        {
            LogCharacter(entry, BoiLogLevel.Warning, Loc.Format("BoiLogPartyLost", (int)LostLimit.TotalMinutes), "party");
        }

        return true;
    }

    /// <summary>Whether a member is still inside a party arena, so the party keeps waiting.</summary>
    private bool WaitForPartyRuns(List<CharacterEntry> active)
    {
        return active.Any(InPartyRun);
    }

    /// <summary>The party leader: the kept leader, otherwise a member of the round's leader account, then a present member with runs left.</summary>
    private CharacterEntry PartyLeader(List<CharacterEntry> party)
    {
        // The leader is sticky: a new character is only taken as the leader when the old one
        // is no longer in the party, so the party does not keep regrouping.
        var kept = _partyLeaderId != null ? party.FirstOrDefault(entry => entry.Id == _partyLeaderId) : null;
        if (kept != null)
        {
            return kept;
        }

        // RoundLeaders is indexed by round. A missing or unknown key falls back to the first
        // account.
        var round = Config.RoundLeaders.ElementAtOrDefault(Progress.Round);
        var account = Config.Accounts.FirstOrDefault(a => a.Key == round) ?? Config.Accounts.FirstOrDefault();
        // Preference order: the round's leader account, then a present member with party runs
        // left, then any member with runs left, then the first. party is never empty here, since
        // members holds every needing character and needing is non-empty.
        var leader = party.FirstOrDefault(e => !PartyDone(e.Id) && account != null && account.CharacterIds.Contains(e.Id))
                     ?? party.FirstOrDefault(e => !PartyDone(e.Id) && Present(e))
                     ?? party.FirstOrDefault(e => !PartyDone(e.Id))
                     ?? party[0];
        // No warning on the first pick of a phase, since NextPhase and Start clear the kept
        // leader.
        if (_partyLeaderId != null && _partyLeaderId != leader.Id)
        {
            LogCharacter(leader, BoiLogLevel.Warning, Loc.Get("BoiLogPartyNewLeader"), "party");
        }

        _partyLeaderId = leader.Id;
        return leader;
    }

    /// <summary>Advances to the given phase and clears the per-phase state.</summary>
    private bool NextPhase(BoiPhase phase)
    {
        // Each character whose runs for the phase are already done gets a line with the reason.
        if (phase is BoiPhase.Solo or BoiPhase.Party)
        {
            // The characters of the round are listed; a character whose own runs for the
            // phase are done is said so in the log, so a quiet end of the phase is not read
            // as a hang.
            LogGeneral(BoiLogLevel.Info, Loc.Format("BoiLogPhase", Loc.Get("BoiPhase" + phase), Progress.Round + 1, RoundCount, string.Join(", ", ActiveCharacters().Select(e => e.Nick))));
            var party = phase == BoiPhase.Party;
            foreach (var entry in ActiveCharacters().Where(e => party ? PartyDone(e.Id) : SoloDone(e.Id)))
            {
                LogCharacter(entry, BoiLogLevel.Info, Loc.Format("BoiLogNoRunsLeft", Loc.Get("BoiPhase" + phase), DoneReason(entry.Id, party)), party ? "party" : "solo");
            }
        }

        Progress.Phase = phase;
        Progress.PhaseStarted = DateTime.UtcNow;
        // Per-phase memory is dropped, so jobs are sent afresh, stuck clocks and restart marks
        // start over, and a new leader is chosen.
        _lastJobSent.Clear();
        _lastJobArgument.Clear();
        _lastState.Clear();
        _terminated.Clear();
        _lastPartyState = string.Empty;
        _lastPartyWaitLog = DateTime.MinValue;
        _partyStopSent = false;
        _partyLeaderId = null;
        _offlineSince.Clear();
        // Always true, so the caller saves the new phase.
        return true;
    }

    /// <summary>Moves on to the next round, or ends the run after the last one.</summary>
    private bool NextRound(string reason = null)
    {
        LogGeneral(BoiLogLevel.Success, Loc.Format("BoiLogRoundDone", Progress.Round + 1, RoundCount));
        if (!string.IsNullOrEmpty(reason))
        {
            LogGeneral(BoiLogLevel.Info, Loc.Format("BoiLogRoundReason", reason));
        }

        RaiseMilestone(BoiMilestone.RoundDone, Progress.Round + 1, RoundCount);
        // Past the last round, or with every account's list shorter than the new round, the run
        // ends.
        Progress.Round++;
        if (Progress.Round >= RoundCount || Config.Accounts.All(a => a.CharacterIds.Count <= Progress.Round))
        {
            // The round goes back to the last valid index for display. With 3 rounds, 3 becomes 2.
            Progress.Round = Math.Max(0, Math.Min(Progress.Round, RoundCount - 1));
            // Running is cleared before the phase becomes Done, and Tick keeps only training going
            // in that state.
            Progress.Running = false;
            NextPhase(BoiPhase.Done);
            Message?.Invoke(Loc.Get("BoiFinished"));
            var (finishedDone, finishedTotal) = Overall();
            LogGeneral(BoiLogLevel.Success, Loc.Format("BoiLogFinished", finishedDone, finishedTotal));
            RaiseMilestone(BoiMilestone.Finished, finishedDone, finishedTotal);
            return true;
        }

        Message?.Invoke(Loc.Format("BoiRound", Progress.Round + 1));
        LogGeneral(BoiLogLevel.Info, Loc.Format("BoiLogNextRound", Progress.Round + 1, RoundCount));
        return NextPhase(BoiPhase.Switching);
    }

    /// <summary>Builds the argument of a <c>boi.start</c> command, one <c>key=value</c> per line.</summary>
    private string Arguments(string mode, int remaining, string leader, string members, int size = 0)
    {
        // Each "key=value" line is joined with "\n". Solo gets no size, leader or members lines,
        // since size is 0 and both names are null.
        var lines = new List<string>
        {
            "mode=" + mode,
            $"remaining={Math.Max(0, remaining)}",
            "morph=" + Config.Morph,
            "meet=" + Config.TownPoint,
            $"gap={Config.RunGapSeconds}",
        };
        if (Config.UseHighestSkills)
        {
            lines.Add("highest=1");
        }

        if (Config.DebugLog)
        {
            lines.Add("debug=1");
        }

        if (size > 0)
        {
            lines.Add($"size={size}");
        }

        if (leader != null)
        {
            lines.Add("leader=" + leader);
        }

        if (members != null)
        {
            lines.Add("members=" + members);
        }

        return string.Join("\n", lines);
    }

    /// <summary>The profile a character plays in BOI runs; the last choice wins, otherwise the one it was started with.</summary>
    public string BoiProfile(CharacterEntry entry)
    {
        return AutomationProfiles.Chosen(Config.Profiles, entry, "BOI");
    }

    /// <summary>Sets the BOI profile of a character; an empty name means the character plays with its current one.</summary>
    public void SetBoiProfile(CharacterEntry entry, string profile)
    {
        if (string.IsNullOrWhiteSpace(profile))
        {
            Config.Profiles.Remove(entry.Id);
        }
        else
        {
            Config.Profiles[entry.Id] = profile;
        }

        Save();
    }

    /// <summary>
    /// Whether the character plays the BOI profile; false means the profile is being loaded
    /// and the job must wait for it. A character inside an arena counts as ready.
    /// </summary>
    private bool InBoiProfile(CharacterEntry entry)
    {
        var live = _bots.Get(entry).Status?.Boi;
        // A character inside an arena is not held back by a profile check while it fights.
        if (live is { Inside: true })
        {
            return true;
        }

        // InProfile may start loading the profile and reports its progress through the callback
        // into the character log.
        return AutomationProfiles.InProfile(entry, BoiProfile(entry), text => LogCharacter(entry, BoiLogLevel.Info, text));
    }

    /// <summary>The effective profile of a character in training: the plan choice wins, otherwise the one the character was started with.</summary>
    public static string TrainingProfile(BoiTraining choice, CharacterEntry main)
    {
        if (!string.IsNullOrWhiteSpace(choice?.Profile))
        {
            return choice.Profile;
        }

        // The character's active profile name is used only if that profile still exists. Otherwise
        // its stored profile is used.
        var active = AutomationProfiles.NameOf(main, "Default");
        return AutomationProfiles.Exists(active) ? active : main.Profile;
    }

    /// <summary>Sends a job, resending only when the requested job stopped reaching the character.</summary>
    private void SendJob(CharacterEntry entry, string argument)
    {
        var boi = _bots.Get(entry).Status?.Boi;
        // The argument includes leader and member nicks, so a leader change is a new argument and
        // is sent at once instead of waiting for the resend interval.
        var sameArgument = _lastJobArgument.TryGetValue(entry.Id, out var previous) && previous == argument;
        // A bot that reports an active BOI job with the same argument is left alone, however long
        // ago the job was sent.
        if (boi?.Active == true && sameArgument)
        {
            return;
        }

        // The same argument is resent only after 20 s without the bot reporting the job as active.
        if (_lastJobSent.TryGetValue(entry.Id, out var sent) && DateTime.UtcNow - sent < JobResendInterval && sameArgument)
        {
            return;
        }

        LogDebug(entry, "job sent: " + argument.Replace("\n", "; "));
        // Sending the same argument again counts as a retry. The count grows until a different
        // argument is sent.
        if (sameArgument)
        {
            _retries[entry.Id] = _retries.TryGetValue(entry.Id, out var count) ? count + 1 : 1;
            LogCharacter(entry, BoiLogLevel.Warning, Loc.Format("BoiLogRetry", _retries[entry.Id], StepText(boi)));
        }
        else
        {
            _retries.Remove(entry.Id);

            // The mode is written into the log in the player's language instead of the raw
            // job text, so the status bar explains what is being done.
            var jobLine = argument.Split('\n')[0];
            // The job line is only logged when the mode line ("mode=solo" or "mode=party")
            // changes, not for leader or member changes.
            if (previous == null || previous.Split('\n')[0] != jobLine)
            {
                LogCharacter(entry, BoiLogLevel.Info, Loc.Format("BoiLogJob", jobLine.EndsWith("party") ? Loc.Get("BoiPhaseParty") : Loc.Get("BoiPhaseSolo")));
            }
        }

        _lastJobSent[entry.Id] = DateTime.UtcNow;
        _lastJobArgument[entry.Id] = argument;
        // The send is not awaited. Tick goes on, and a delivery failure is logged by SendAsync.
        _ = SendAsync(entry, "boi.start", argument);
    }

    /// <summary>Sends the command and reports a delivery failure; the phase waits for <c>boi.started</c>, so an undelivered command would otherwise hang silently.</summary>
    private async Task SendAsync(CharacterEntry entry, string command, string argument)
    {
        var error = await _bots.SendAsync(entry, command, argument);
        if (error != null && command == "boi.start")
        {
            // Let the next tick send the job again after a short wait instead of the long resend interval.
            _lastJobSent.Remove(entry.Id);
            LogCharacter(entry, BoiLogLevel.Warning, Loc.Format("BoiLogSendFailed", Loc.Get(error)));
        }
    }

    /// <summary>Sends the command to the characters of the current round.</summary>
    private void SendToActive(string command, string argument = null)
    {
        // Only connected bots get the command. Send results are not checked.
        foreach (var entry in ActiveCharacters().Where(e => _bots.Get(e).IsConnected))
        {
            _ = _bots.SendAsync(entry, command, argument);
        }
    }

    /// <summary>Restarts a character when its BOI state no longer changes; returns true on change.</summary>
    private bool WatchStuck(CharacterEntry entry)
    {
        var boi = _bots.Get(entry).Status?.Boi;
        if (boi == null || !boi.Active)
        {
            return false;
        }

        // Returns true only when the note text changes, so a repeated travel failure is saved
        // once.
        if (boi.State == "TravelFailed")
        {
            var text = Loc.Format("BoiNoteTravel", boi.Message);
            if (ProgressOf(entry.Id).Note == text)
            {
                return false;
            }

            ProgressOf(entry.Id).Note = text;
            return true;
        }

        // Stage and Inside are part of the signature, so moving through stages or entering and
        // leaving an arena keeps the bot from counting as stuck.
        var signature = $"{boi.State}|{boi.Stage}|{boi.Inside}";
        if (!_lastState.TryGetValue(entry.Id, out var last) || last.Signature != signature)
        {
            _lastState[entry.Id] = (signature, DateTime.UtcNow);
            return false;
        }

        // In a party the members finish at different times, so a finished arena round may
        // keep the run waiting for the next one for a while.
        var alwaysBusy = boi.State is "Party" or "Entered" or "Registering" or "Travelling";
        if (alwaysBusy)
        {
            return false;
        }

        // _terminated.Add limits this to one stuck restart per character per phase, since
        // NextPhase clears the set.
        if (DateTime.UtcNow - last.Since < TimeSpan.FromMinutes(Config.StuckMinutes) || !_terminated.Add(entry.Id))
        {
            return false;
        }

        ProgressOf(entry.Id).Note = Loc.Get("BoiNoteRestarted");
        Message?.Invoke(Loc.Format("BoiStuck", entry.Nick));
        LogCharacter(entry, BoiLogLevel.Error, Loc.Format("BoiLogStuck", StepText(boi), (int)(DateTime.UtcNow - last.Since).TotalMinutes, DescribeJob(entry)));
        _bots.Terminate(entry, false);
        _lastState.Remove(entry.Id);
        return true;
    }

    /// <summary>Writes the changes in the characters' own answers to the run log.</summary>
    private void ObserveCharacters()
    {
        // The planned characters and the training characters of the accounts are followed.
        var planned = new HashSet<string>(
            Config.Accounts.SelectMany(a => a.CharacterIds)
                .Concat(Config.Accounts.Select(a => TrainingOf(a.Key)?.CharacterId))
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct());
        foreach (var id in planned)
        {
            var entry = Entry(id);
            if (entry == null)
            {
                continue;
            }

            var instance = _bots.Get(entry);
            var status = instance.Status;
            var now = new Seen
            {
                Running = instance.IsRunning,
                InGame = InGame(entry),
                Connecting = status is { Connecting: true },
                Inside = status?.Boi?.Inside == true,
                Mode = status?.Boi?.Mode ?? string.Empty,
                State = status?.Boi?.State ?? string.Empty,
                Message = status?.Boi?.Message ?? string.Empty,
                Stage = status?.Boi?.Stage ?? 0,
            };
            if (!_seen.TryGetValue(id, out var before))
            {
                // The first sighting copies the current state, so nothing is announced for a
                // character the log has not seen before.
                before = new Seen
                {
                    Running = now.Running,
                    InGame = now.InGame,
                    Connecting = now.Connecting,
                    Inside = now.Inside,
                    Stage = now.Stage,
                };
            }

            // The disconnected mark carries over between ticks until the character is announced
            // back in game.
            now.Disconnected = before.Disconnected;

            // A connected bot that is not in game yet counts as loading.
            now.Loading = !now.InGame && instance.IsConnected && status is { Loading: true } or { Connected: true, Connecting: false };
            if (!now.Running)
            {
                // A closed bot forgets that it was in game, so WatchConnection treats its next
                // silent start as "Starting", not "Idle".
                _inGameSinceStart.Remove(id);
            }
            else if (now.InGame)
            {
                _inGameSinceStart.Add(id);
            }

            if (now.InGame)
            {
                _lost.Remove(id);
            }

            // Leaving the game while loading, such as a map change, is neither a disconnect nor
            // logged.
            if (before.InGame && !now.InGame && now.Loading)
            {
                // The character is only loading; there is nothing to announce.
            }
            else if (before.InGame && !now.InGame)
            {
                now.Disconnected = true;
                if (before.Inside)
                {
                    LogCharacter(entry, BoiLogLevel.Warning, Loc.Format("BoiLogDcInside", StageText(entry, before.Mode)), before.Mode);
                }
                else if (!now.Running)
                {
                    LogCharacter(entry, BoiLogLevel.Warning, Loc.Get("BoiLogBotClosed"), before.Mode);
                }
                else
                {
                    LogCharacter(entry, BoiLogLevel.Warning, Loc.Get("BoiLogDc"), before.Mode);
                }
            }
            else if (!before.Connecting && now.Connecting && !now.InGame && Progress.Running)
            {
                LogCharacter(entry, BoiLogLevel.Info, Loc.Get(now.Disconnected ? "BoiLogReconnecting" : "BoiLogConnecting"));
            }
            else if (!before.InGame && now.InGame && (!before.Loading || before.Disconnected))
            {
                LogCharacter(entry, BoiLogLevel.Success, Loc.Get(before.Disconnected ? "BoiLogReconnected" : "BoiLogInGame"));
                now.Disconnected = false;
            }

            if (now.InGame)
            {
                // States and messages are only logged while in game. A change made while out of
                // game is logged once it is back, if it differs from the previous tick.
                if (now.State != before.State && now.State.Length > 0)
                {
                    LogCharacter(entry, LevelOf(now.State), Loc.Format("BoiLogStep", StepText(status.Boi)), now.Mode);
                }

                if (now.Message != before.Message && now.Message.Length > 0)
                {
                    LogCharacter(entry, now.State is "TravelFailed" or "Error" ? BoiLogLevel.Error : MessageLevel(now.Message), BoiText.Translate(now.Message), now.Mode);
                }
            }

            _seen[id] = now;
        }
    }

    /// <summary>The severity of a log line for a step of the run.</summary>
    private static BoiLogLevel LevelOf(string state) => state switch
    {
        "Finished" => BoiLogLevel.Success,
        "Exhausted" => BoiLogLevel.Warning,
        "Error" or "TravelFailed" => BoiLogLevel.Error,
        _ => BoiLogLevel.Info,
    };

    /// <summary>The severity of a status line of the bot.</summary>
    private static BoiLogLevel MessageLevel(string message)
    {
        // Case-sensitive substring checks. "not " and "no " need a trailing space, so "note" does
        // not match.
        return message.Contains("cannot") || message.Contains("not ") || message.Contains("does not") || message.Contains("no ") || message.Contains("died") || message.Contains("wrong")
            ? BoiLogLevel.Warning
            : BoiLogLevel.Info;
    }

    /// <summary>The translated step of a status.</summary>
    private static string StepText(BoiStatus boi)
    {
        return boi == null
            ? Loc.Get("BoiStepIdle")
            : Loc.Get("BoiStep" + (boi.State ?? "Idle"));
    }

    /// <summary>Describes how far a character got: the stage of its bot or the failure that stopped it.</summary>
    private string DescribeConnection(CharacterEntry entry)
    {
        var instance = _bots.Get(entry);
        var status = instance.Status;
        if (!instance.IsRunning)
        {
            return Loc.Get("BoiConnClosed");
        }

        if (!instance.IsConnected || status == null)
        {
            return Loc.Get("BoiConnStarting");
        }

        if (!string.IsNullOrEmpty(status.Queue))
        {
            return Loc.Format("BoiLogQueue", status.Queue);
        }

        if (status.Loading)
        {
            return Loc.Get("ConnLoading");
        }

        return status.Connecting ? Loc.Get("BoiConnConnecting") : Loc.Get("BoiConnOpen");
    }

    /// <summary>A short account of the current state of a character for the run log.</summary>
    private string DescribeJob(CharacterEntry entry)
    {
        var boi = _bots.Get(entry).Status?.Boi;
        var message = string.IsNullOrEmpty(boi?.Message) ? "-" : BoiText.Translate(boi.Message);
        return Loc.Format("BoiLogLastJob", StepText(boi), message, DescribeConnection(entry));
    }

    /// <summary>The stage text of a character, for example <c>Solo 3/5</c>.</summary>
    private string StageText(CharacterEntry entry, string mode)
    {
        var progress = ProgressOf(entry.Id);
        var party = mode == "party" || (mode.Length == 0 && Progress.Phase == BoiPhase.Party);
        return party
            ? $"Party {Math.Min(progress.Party, Config.RunsPerMode)}/{Config.RunsPerMode}"
            : $"Solo {Math.Min(progress.Solo, Config.RunsPerMode)}/{Config.RunsPerMode}";
    }

    /// <summary>Adds an entry that belongs to the run as a whole.</summary>
    private void LogGeneral(BoiLogLevel level, string text)
    {
        Log.Add(new BoiLogEntry { Time = DateTime.Now, Level = level, Text = text });
    }

    /// <summary>Adds an entry about a character: its nick, server, round and position in the arena plan.</summary>
    private void LogCharacter(CharacterEntry entry, BoiLogLevel level, string text, string mode = "")
    {
        var account = Config.Accounts.FirstOrDefault(a => a.CharacterIds.Contains(entry.Id));
        var round = account == null ? 0 : account.CharacterIds.IndexOf(entry.Id) + 1;
        var stage = Progress.Phase is BoiPhase.Solo or BoiPhase.Party || mode.Length > 0 ? StageText(entry, mode) : string.Empty;
        Log.Add(new BoiLogEntry
        {
            Time = DateTime.Now,
            CharacterId = entry.Id,
            Nick = entry.Nick,
            Server = entry.Server,
            Round = round,
            Rounds = RoundCount,
            Stage = stage,
            Level = level,
            Text = text,
        });
    }

    /// <summary>The clock time of the daily reset; everything else gets a safe default.</summary>
    private TimeSpan DailyResetTime => ParseResetTime(Config.DailyResetTime) ?? new TimeSpan(0, 5, 0);

    /// <summary>Parses an <c>HH:mm</c> time of day; empty or broken text yields nothing.</summary>
    public static TimeSpan? ParseResetTime(string text)
    {
        // One- or two-digit hours, minutes always two digits, "7:30" and "07:30" both accepted.
        // Only times from 00:00 up to 23:59 are returned.
        return TimeSpan.TryParseExact(text?.Trim() ?? string.Empty, ["hh\\:mm", "h\\:mm"], System.Globalization.CultureInfo.InvariantCulture, out var time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1)
            ? time
            : null;
    }

    /// <summary>The current point of time in Turkish time (UTC+3, no summer time).</summary>
    private static DateTime TurkishNow()
    {
        return TurkeyTime.Now();
    }

    /// <summary>The day key of the reset time that was last reached.</summary>
    private string DueResetDay()
    {
        var now = TurkishNow();
        // Until the reset time is reached, the due day is still yesterday. With a reset at 00:05,
        // at 00:03 it is the previous date, and from 00:05 it is today.
        return (now.TimeOfDay >= DailyResetTime ? now.Date : now.Date.AddDays(-1)).ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Performs an overdue daily reset: the bots are stopped, the progress is cleared and,
    /// when configured, the run starts again.
    /// </summary>
    /// <returns>Whether anything changed and must be saved.</returns>
    private bool TickDailyReset()
    {
        if (!Config.DailyResetEnabled)
        {
            return false;
        }

        var due = DueResetDay();
        // With no recorded reset, only the current due day is stored. No reset happens, so
        // enabling the feature does not wipe a run in progress.
        if (string.IsNullOrEmpty(File.LastDailyReset))
        {
            // The first start only records the date; a reset would clear a finished run.
            File.LastDailyReset = due;
            LogGeneral(BoiLogLevel.Info, Loc.Format("BoiLogDailyResetFirst", due, DailyResetTime.ToString("hh\\:mm")));
            return true;
        }

        // The yyyy-MM-dd form sorts the same lexically as by date, so an ordinal compare tells
        // whether this due day was already handled.
        if (string.CompareOrdinal(File.LastDailyReset, due) >= 0)
        {
            return false;
        }

        // The reset waits while a character of a running round is inside an arena; the
        // round's characters are told to stop meanwhile.
        var inside = ActiveCharacters().Where(e => InBoiLive(e) is { Inside: true }).ToList();
        // Only a running round waits. A stopped run resets at once even if a bot still reports
        // being inside.
        if (Progress.Running && inside.Count > 0)
        {
            // The stop is sent only once per wait. The flag is cleared once the reset goes
            // through.
            if (!_dailyResetWaitLogged)
            {
                _dailyResetWaitLogged = true;
                LogGeneral(BoiLogLevel.Info, Loc.Format("BoiLogDailyResetWait", string.Join(", ", inside.Select(e => e.Nick))));
                SendToActive("boi.stop");
            }

            return false;
        }

        _dailyResetWaitLogged = false;
        var wasRunning = Progress.Running;
        if (wasRunning)
        {
            SendToActive("boi.stop", "now");
        }

        // Only the run progress is replaced. File.Daily stays, and DailyOf rolls it over by date
        // on its own. New progress also drops every account state, so all accounts are back in the
        // arena plan.
        File.Progress = new BoiProgress();
        File.LastDailyReset = due;
        _lastJobSent.Clear();
        _lastJobArgument.Clear();
        _lastState.Clear();
        _terminated.Clear();
        _lost.Clear();
        _lastPartyState = string.Empty;
        _lastPartyWaitLog = DateTime.MinValue;
        _partyStopSent = false;
        LogGeneral(BoiLogLevel.Warning, Loc.Format("BoiLogDailyReset", due));
        Message?.Invoke(Loc.Get("BoiDailyResetDone"));
        if (Config.RestartAfterDailyReset)
        {
            // The cleared progress is saved before the run starts again.
            Save();
            LogGeneral(BoiLogLevel.Info, Loc.Get("BoiLogDailyRestart"));
            // byUser is true here, so user-stop flags on planned characters are cleared again each
            // day.
            Start(true);
        }
        else if (wasRunning)
        {
            LogGeneral(BoiLogLevel.Info, Loc.Get("BoiLogDailyNoRestart"));
        }

        return true;
    }

    /// <summary>The state of an account for the current round; accounts without a record are part of the arena plan.</summary>
    public BoiAccountState StateOf(string accountKey)
    {
        return Progress.Accounts.TryGetValue(accountKey ?? string.Empty, out var state) ? state : BoiAccountState.Boi;
    }

    /// <summary>Writes the state of an account.</summary>
    private void SetState(string accountKey, BoiAccountState state)
    {
        Progress.Accounts[accountKey] = state;
    }

    /// <summary>The background training of an account, or null when it has none.</summary>
    public BoiTraining TrainingOf(string accountKey)
    {
        return Config.Training.TryGetValue(accountKey ?? string.Empty, out var training) ? training : null;
    }

    /// <summary>Every character of an account, ordered by nick.</summary>
    public List<CharacterEntry> AccountEntries(string accountKey)
    {
        return _entries()
            .Where(e => string.Equals(AccountKey(e), accountKey, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Nick, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Every automation profile a character can play, known without loading its data.</summary>
    public List<string> ProfilesOf(CharacterEntry entry)
    {
        return BotProfileStore.ProfilesOfCharacter(entry.StorageKey).Concat(entry.AllProfiles()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Follows a profile rename in the plan so the background training keeps its profile.</summary>
    public void RenameProfile(string profile, string newProfile)
    {
        var changed = false;
        foreach (var training in Config.Training.Values.Where(t => string.Equals(t.Profile, profile, StringComparison.OrdinalIgnoreCase)))
        {
            training.Profile = newProfile;
            changed = true;
        }

        if (changed)
        {
            Save();
        }
    }

    /// <summary>Sets the background training of an account; an empty profile means the main character plays its current one.</summary>
    public void SetTraining(string accountKey, string characterId, string profile)
    {
        Config.Training[accountKey] = new BoiTraining { CharacterId = characterId ?? string.Empty, Profile = profile ?? string.Empty };
        Save();
    }

    /// <summary>Whether both runs are done for every selected slot of the account.</summary>
    private bool AccountDone(BoiAccount account)
    {
        return account.CharacterIds.Where(id => !string.IsNullOrEmpty(id)).All(id => SoloDone(id) && PartyDone(id));
    }

    /// <summary>Whether any character of the account still fights in its arena, so the characters must not be logged into the same account at once.</summary>
    private bool AccountInBattle(BoiAccount account)
    {
        // Active but not inside counts as fighting only within 30 s of the last inside sighting,
        // covering the pause between stages.
        return account.CharacterIds.Where(id => !string.IsNullOrEmpty(id)).Select(Entry).Any(entry => entry != null && (InBoiLive(entry)?.Inside == true || InBoiLive(entry)?.Active == true && !InBoiLive(entry).Inside && InsideRecently(entry)));
    }

    /// <summary>Whether the character was seen inside its arena fight within the last seconds, so a short break between the stages does not look like a left fight.</summary>
    private bool InsideRecently(CharacterEntry entry)
    {
        return _lastInside.TryGetValue(entry.Id, out var at) && DateTime.UtcNow - at < TimeSpan.FromSeconds(30);
    }

    /// <summary>Keeps a recent stamp on every character that fights in its arena now.</summary>
    private void NoteInside()
    {
        foreach (var entry in ActiveCharacters())
        {
            var live = InBoiLive(entry);
            if (live == null || !live.Inside)
            {
                continue;
            }

            _lastInside[entry.Id] = DateTime.UtcNow;
        }
    }

    /// <summary>Stops the automation of a character when it runs outside the BOI plan, so it does not overwrite the run.</summary>
    private void StopTrainingBot(CharacterEntry entry)
    {
        var status = _bots.Get(entry).Status;
        // A BOI job that is active is not stopped. A stop is sent at most every 20 s per
        // character.
        if (status is not { BotRunning: true } || status.Boi?.Active == true || !Throttle(entry.Id))
        {
            return;
        }

        LogCharacter(entry, BoiLogLevel.Warning, Loc.Get("BoiLogTrainingBlocked"));

        // Records when the automation was stopped.
        _bots.Get(entry).AutomationStopAt = DateTime.UtcNow;
        _ = _bots.SendAsync(entry, "bot.stop");
    }

    /// <summary>Whether enough time has passed since the last training character command.</summary>
    private bool Throttle(string key)
    {
        // One stamp per key serves both the training stop and the training commands of a
        // character, so they share the 20 s spacing.
        if (_lastTrainingCommand.TryGetValue(key, out var last) && DateTime.UtcNow - last < TrainingCommandInterval)
        {
            return false;
        }

        _lastTrainingCommand[key] = DateTime.UtcNow;
        return true;
    }

    /// <summary>Runs the background training of the accounts and starts one once its arena is done.</summary>
    private bool TickTraining()
    {
        // Stamps are refreshed first, so AccountInBattle sees this tick's fights.
        NoteInside();
        var changed = false;
        foreach (var account in Config.Accounts)
        {
            var state = StateOf(account.Key);

            // An account whose training character was stopped by the user is left alone.
            var choice = TrainingOf(account.Key);
            if (choice != null && Entry(choice.CharacterId) is { StoppedByUser: true })
            {
                continue;
            }

            // Nothing changes on an account while one of its characters is in an arena fight.
            if (AccountInBattle(account))
            {
                continue;
            }

            if (state == BoiAccountState.Boi)
            {
                // An arena account hands over to training only when that option is on and every
                // one of its planned slots has finished both modes.
                if (!Config.ReturnToTraining || !AccountDone(account))
                {
                    continue;
                }

                // An account without a usable training character is marked as done.
                var training = TrainingOf(account.Key);
                var trainer = training == null ? null : Entry(training.CharacterId);
                if (trainer == null || string.IsNullOrWhiteSpace(TrainingProfile(training, trainer)))
                {
                    SetState(account.Key, BoiAccountState.Done);
                    LogGeneral(BoiLogLevel.Warning, Loc.Format("BoiLogNoTraining", account.Name));
                    changed = true;
                    continue;
                }

                SetState(account.Key, BoiAccountState.Returning);
                LogCharacter(trainer, BoiLogLevel.Success, Loc.Format("BoiLogReturning", account.Name, BotProfileStore.DisplayName(trainer.StorageKey, TrainingProfile(training, trainer))));
                changed = true;
                // The new state is acted on in this same tick instead of waiting for the next one.
                state = BoiAccountState.Returning;
            }

            if (state == BoiAccountState.Returning)
            {
                changed |= TickReturning(account);
            }
            else if (state == BoiAccountState.Training && Progress.Running)
            {
                KeepTraining(account);
            }
        }

        return changed;
    }

    /// <summary>Logs the main character back in, restores its profile and starts its training bot.</summary>
    private bool TickReturning(BoiAccount account)
    {
        var training = TrainingOf(account.Key);
        var main = training == null ? null : Entry(training.CharacterId);
        if (main == null)
        {
            // The chosen character is gone from the character list; marking this as done keeps
            // the account out of the training loop instead of retrying a character that
            // cannot be found on every tick.
            SetState(account.Key, BoiAccountState.Done);
            LogGeneral(BoiLogLevel.Error, Loc.Format("BoiLogNoTraining", account.Name));
            return true;
        }

        if (UsedElsewhere != null && AccountEntries(account.Key).Any(UsedElsewhere))
        {
            // The account is logged in by another manager right now; its training bot takes
            // over once the login is released, instead of fighting for the connection.
            return false;
        }

        var changed = false;

        // The other characters of the account are closed first, so only the training
        // character logs in.
        foreach (var other in AccountEntries(account.Key).Where(e => e.Id != main.Id))
        {
            var otherInstance = _bots.Get(other);
            if (otherInstance.Watched)
            {
                _bots.Unwatch(other);
            }

            if (!otherInstance.IsRunning)
            {
                continue;
            }

            changed = true;
            // The "training:" prefix keeps these closes apart from phase restarts in the same set.
            // Each character is closed once until the set is cleared.
            if (_terminated.Add("training:" + other.Id))
            {
                LogCharacter(other, BoiLogLevel.Info, Loc.Get("BoiLogClosedForTraining"));
                _bots.Terminate(other, false);
            }
        }

        // Wait until they are closed, so the account is not logged into two characters.
        if (changed)
        {
            return false;
        }

        var instance = _bots.Get(main);
        var profile = TrainingProfile(training, main);
        var profileName = BotProfileStore.DisplayName(main.StorageKey, profile);
        // The chosen profile is written into the manager's own character config, so later logins
        // use it too.
        if (!string.Equals(main.Profile, profile, StringComparison.OrdinalIgnoreCase))
        {
            main.Profile = profile;
            if (!main.AllProfiles().Contains(profile, StringComparer.OrdinalIgnoreCase))
            {
                main.Profiles.Add(profile);
            }

            _saveManagerConfig?.Invoke();
            LogCharacter(main, BoiLogLevel.Info, Loc.Format("BoiLogProfileLoad", profileName));

            // The profile is used at login, so a character that is already logged in is
            // closed and logged back in with the chosen profile.
            if (instance.IsRunning)
            {
                // The relaunch is enough for this tick. The next tick finds the bot with its new
                // profile.
                _bots.RelaunchAsync(main, false, false);
                return true;
            }
        }

        if (!instance.Watched && !instance.IsRunning)
        {
            LogCharacter(main, BoiLogLevel.Info, Loc.Format("BoiLogMainLogin", profileName));
            _bots.StartAsync(main, false);
            return false;
        }

        if (!instance.Watched)
        {
            _bots.StartAsync(main, false);
        }

        var status = instance.Status;
        if (!instance.IsConnected || status is not { InGame: true })
        {
            return false;
        }

        if (!string.Equals(status.Profile, profile, StringComparison.OrdinalIgnoreCase))
        {
            // The bot keeps the profile it was started with, so it has to be switched over.
            if (Throttle(main.Id))
            {
                LogCharacter(main, BoiLogLevel.Warning, Loc.Format("BoiLogProfileWrong", BotProfileStore.DisplayName(main.StorageKey, status.Profile), profileName));
                _bots.SendAsync(main, "profile.switch", profile);
            }

            return false;
        }

        if (!status.BotRunning)
        {
            if (Throttle(main.Id))
            {
                LogCharacter(main, BoiLogLevel.Info, Loc.Format("BoiLogTrainingStart", profileName));
                _bots.SendAsync(main, "bot.start");
            }

            return false;
        }

        // Training is only reached once the bot reports in game, in the chosen profile and with
        // its automation running.
        SetState(account.Key, BoiAccountState.Training);
        LogCharacter(main, BoiLogLevel.Success, Loc.Format("BoiLogTraining", profileName));
        return true;
    }

    /// <summary>Brings the training bot back after it stopped itself without finishing its run.</summary>
    private void KeepTraining(BoiAccount account)
    {
        var training = TrainingOf(account.Key);
        var main = training == null ? null : Entry(training.CharacterId);
        if (main == null)
        {
            return;
        }

        if (UsedElsewhere != null && AccountEntries(account.Key).Any(UsedElsewhere))
        {
            // Another manager holds the login; the idle counter restarts once the account
            // is free again, so the bot does not relog right after the hand-over.
            _trainingIdleSince.Remove(main.Id);
            return;
        }

        var instance = _bots.Get(main);
        if (!instance.Watched && !instance.IsRunning)
        {
            // The process is gone, so the training character is logged back in.
            LogCharacter(main, BoiLogLevel.Warning, Loc.Get("BoiLogTrainingReopen"));
            _bots.StartAsync(main, false);
            return;
        }

        var status = instance.Status;
        // A running bot, a bot stopped by the user or one out of game resets the idle timer. Only
        // a bot that stopped itself is restarted.
        if (!instance.IsConnected || status is not { InGame: true } || status.BotRunning || status.BotStoppedByUser)
        {
            _trainingIdleSince.Remove(main.Id);
            return;
        }

        if (!_trainingIdleSince.TryGetValue(main.Id, out var since))
        {
            // It stopped by itself; a manual stop is respected instead.
            _trainingIdleSince[main.Id] = DateTime.UtcNow;
            return;
        }

        // The bot must have been idle for a full minute and pass the 20 s spacing before it is
        // started again.
        if (DateTime.UtcNow - since < TimeSpan.FromMinutes(1) || !Throttle(main.Id))
        {
            return;
        }

        LogCharacter(main, BoiLogLevel.Warning, Loc.Get("BoiLogTrainingRestart"));
        _bots.SendAsync(main, "bot.start");
        _trainingIdleSince.Remove(main.Id);
    }

    /// <summary>Identifies the game account of a character; the same account is logged into at most one character at a time.</summary>
    public static string AccountKey(CharacterEntry entry)
    {
        // Used as "server|username". Most comparisons here ignore case.
        return entry.Server + "|" + entry.Username;
    }

    /// <summary>Reads the arena towns from the game files; the profile of the character decides the game directory.</summary>
    public List<ArenaTown> LoadTowns(out string error)
    {
        error = null;
        var entries = _entries().ToList();
        // The town list is read with the first selected character's profile settings, or any
        // character's when none is selected.
        var entry = entries.FirstOrDefault(IsSelected) ?? entries.FirstOrDefault();
        if (entry == null)
        {
            error = Loc.Get("BoiNoAccounts");
            return new List<ArenaTown>();
        }

        try
        {
            var settings = BotProfileStore.ReadProfileSettings(entry.Profile, entry.StorageKey);
            var towns = ArenaTowns.Load(settings.SilkroadDirectory, settings.Pk2Key);
            if (towns.Count == 0)
            {
                error = Loc.Format("BoiTownsNone", settings.SilkroadDirectory);
            }

            return towns;
        }
        catch (Exception exception)
        {
            error = Loc.Format("BoiTownsFailed", exception.Message);
            return new List<ArenaTown>();
        }
    }

    /// <summary>Fills the town cache in the background.</summary>
    public void PreloadTowns()
    {
        var entries = _entries().ToList();
        var entry = entries.FirstOrDefault(IsSelected) ?? entries.FirstOrDefault();
        if (entry == null)
        {
            return;
        }

        try
        {
            var settings = BotProfileStore.ReadProfileSettings(entry.Profile, entry.StorageKey);
            ArenaTowns.Preload(settings.SilkroadDirectory, settings.Pk2Key);
        }
        catch (Exception)
        {
            // The button reloads when needed and reports the real problem.
        }
    }

    /// <summary>Sets the meeting point of the arena round.</summary>
    public void SetTown(ArenaTown town)
    {
        Config.TownRegion = town?.Region ?? 0;
        Config.TownName = town?.Name ?? string.Empty;
        Config.TownPoint = town?.Point ?? string.Empty;

        // A new town is sent on the next posting instead of waiting for the resend timer.
        _lastJobArgument.Clear();
        Save();
    }

    /// <summary>The distinct groups as shown; the last entry is the characters with no group.</summary>
    public List<string> GroupNames()
    {
        var names = _groups().ToList();
        if (_entries().Any(e => GroupOf(e).Length == 0))
        {
            // The empty name is added last and only when at least one character has no group.
            names.Add(string.Empty);
        }

        return names;
    }

    /// <summary>The characters of a group; an empty name is the group of the ungrouped characters.</summary>
    public List<CharacterEntry> CharactersOf(string group)
    {
        return _entries().Where(e => GroupOf(e) == group).OrderBy(e => e.Nick, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Builds the round order from the current selection: each account's selected characters
    /// fill its rounds, and every round gets a leader account.
    /// </summary>
    public void SyncPlan()
    {
        // Newly added characters are ordered by their group, then by name.
        var groupOrder = _groups().ToList();

        // Only the selected characters with a user name take part, grouped by account.
        var chosen = _entries()
            .Where(e => !string.IsNullOrWhiteSpace(e.Username) && IsSelected(e))
            .GroupBy(AccountKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Accounts with no selected character that has a user name leave the plan, along with
        // their slot order.
        foreach (var account in Config.Accounts.Where(a => !chosen.ContainsKey(a.Key)).ToList())
        {
            Config.Accounts.Remove(account);
        }

        foreach (var (key, characters) in chosen)
        {
            var account = Config.Accounts.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                Config.Accounts.Add(account = new BoiAccount { Key = key, Name = characters[0].Username });
            }

            // Changing the selection keeps the round position of the kept characters and
            // appends the newly added ones.
            var ids = characters.Select(c => c.Id).ToHashSet();
            // Kept ids hold their relative order, but empty slots are dropped. ["A","","B"]
            // becomes ["A","B"], moving B up a round.
            var kept = account.CharacterIds.Where(ids.Contains).Distinct().ToList();
            // New characters are ordered by their group's position, with ungrouped ones last
            // (IndexOf -1 sorts as int.MaxValue), then by nick.
            var added = characters.Where(c => !kept.Contains(c.Id)).OrderBy(e => groupOrder.IndexOf(GroupOf(e)) is >= 0 and var i ? i : int.MaxValue).ThenBy(e => e.Nick, StringComparer.OrdinalIgnoreCase).Select(c => c.Id).ToList();
            account.CharacterIds = kept.Concat(added).ToList();
        }

        // The leader list is padded to the round count but never shortened.
        while (Config.RoundLeaders.Count < RoundCount)
        {
            Config.RoundLeaders.Add(string.Empty);
        }

        // A leader account that lost its selected characters is replaced by the first one.
        for (var i = 0; i < Config.RoundLeaders.Count; i++)
        {
            if (!Config.Accounts.Any(a => a.Key == Config.RoundLeaders[i]))
            {
                Config.RoundLeaders[i] = Config.Accounts.FirstOrDefault()?.Key ?? string.Empty;
            }
        }

        Save();
    }

    /// <summary>Selects or deselects a whole group; empty group name means the ungrouped characters.</summary>
    public void SetGroup(string group, bool selected)
    {
        // Removing before adding keeps a group from being listed twice.
        Config.Groups.Remove(group);
        if (selected)
        {
            Config.Groups.Add(group);
        }

        SyncPlan();
    }

    /// <summary>Selects or deselects a character, independently of its group.</summary>
    public void SetCharacter(CharacterEntry entry, bool selected)
    {
        Config.Excluded.Remove(entry.Id);
        if (!selected)
        {
            Config.Excluded.Add(entry.Id);
        }

        SyncPlan();
    }

    /// <summary>Moves a character into a round slot, swapping with the character there; an empty identifier changes nothing.</summary>
    public void SetRound(BoiAccount account, int round, string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        var from = account.CharacterIds.IndexOf(id);
        // Moving past the end pads with empty slots. Moving B of [A,B] to round 3 gives
        // [A,"","",B].
        while (account.CharacterIds.Count <= round)
        {
            account.CharacterIds.Add(string.Empty);
        }

        if (from >= 0)
        {
            // The character at the target slot takes the moved one's old place. Moving B to round
            // 0 of [A,B] gives [B,A].
            account.CharacterIds[from] = account.CharacterIds[round];
        }

        account.CharacterIds[round] = id;
        // Trailing empty slots are trimmed, so they never add rounds.
        while (account.CharacterIds.Count > 0 && string.IsNullOrEmpty(account.CharacterIds[^1]))
        {
            account.CharacterIds.RemoveAt(account.CharacterIds.Count - 1);
        }

        Save();
    }
}
