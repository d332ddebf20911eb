/*
 * Drives a party of up to eight bot clients through floor runs. A dispatcher timer calls Tick
 * every two seconds: it resets daily counts, keeps every party client started, picks the lowest
 * configured floor the leader still has attempts for, then follows that run through the clients'
 * status reports. BeginRun clears the per-run sets that TickRun reads as it sends jobs, counts
 * entries into Progress.Used, watches for a lost leader and hands bosses to the flower routine.
 * EndRun sets Progress.Floor back to 0 and either schedules the next run or calls Finish. Progress
 * is saved after nearly every change.
 */
using System.IO;
using CalviVik.Manager.Models;
using CalviVik.Manager.Protocol;

namespace CalviVik.Manager.Services;

/// <summary>
/// H.W.T. coordinator. The manager only counts floor entries (no "left
/// dungeon" event exists) and decides when a floor run is over. Checking
/// inside the dungeon is the clients' own business: each one reports
/// whether it has already taken the reward, so the event is never entered
/// needlessly.
/// </summary>
public sealed class HwtCoordinator
{
    /// <summary>
    /// Timer period; every time limit checked in TickRun, including the leader and member limits,
    /// is only as fine as this two-second step.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// SendJob sends hwt.start to the same character again no sooner than this, for as long as its
    /// status shows no active job for the current floor.
    /// </summary>
    private static readonly TimeSpan JobResendInterval = TimeSpan.FromSeconds(20);

    /// After the leader confirms the reward, members still in the dungeon
    /// get this long to get out before the run ends anyway.
    private static readonly TimeSpan MembersOutLimit = TimeSpan.FromMinutes(2);

    /// A leader that was inside and is then seen outside the game for this
    /// long is treated as gone for good.
    private static readonly TimeSpan LeaderLostLimit = TimeSpan.FromSeconds(30);

    /// After a round, the bot waits this long before opening the next floor.
    private static readonly TimeSpan BetweenRuns = TimeSpan.FromSeconds(10);

    /// Same flower for the same entry again inside this window is skipped.
    private static readonly TimeSpan FlowerCooldown = TimeSpan.FromMinutes(10);

    /// A timer rather than Thread.Sleep, same as BoiCoordinator.
    private readonly BotManager _bots;
    /// <summary>
    /// Queried afresh on each call to Party, so edits to the character list take effect on the next
    /// tick.
    /// </summary>
    private readonly Func<IEnumerable<CharacterEntry>> _entries;
    /// <summary>
    /// Runs Tick on the given dispatcher at background priority; the flower routine is started from
    /// Tick, so its awaits resume on that same dispatcher.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    /// Round-robin pointer over the party for the flower action.
    private int _flowerTurn;
    /// <summary>
    /// True for the whole of UseFlowersAsync; while it is set, TickFlowers starts no new round, so
    /// only one boss is handled at a time.
    /// </summary>
    private bool _flowerBusy;

    /// <summary>
    /// Set when the leader is judged lost; EndRun reads it to report the run as lost rather than
    /// done.
    /// </summary>
    private bool _runLost;
    /// <summary>
    /// Ids whose entry was already added to Progress.Used in this run; HashSet.Add returning false
    /// keeps a single run from counting the same character twice.
    /// </summary>
    private readonly HashSet<string> _counted = [];
    /// <summary>
    /// Ids whose part in the current run is over; the run can only end once the leader's id is in
    /// here.
    /// </summary>
    private readonly HashSet<string> _finished = [];
    /// <summary>
    /// Ids that have reported an active job for this floor in this run; until then their status is
    /// ignored, so a report left over from the previous run cannot count or finish them.
    /// </summary>
    private readonly HashSet<string> _seenActive = [];
    /// <summary>
    /// Last hwt.start send time per id, checked against JobResendInterval.
    /// </summary>
    private readonly Dictionary<string, DateTime> _jobSent = [];
    /// <summary>
    /// MaxValue means the leader has not finished yet; it is set once, on the first tick that finds
    /// the leader finished.
    /// </summary>
    private DateTime _leaderDoneAt = DateTime.MaxValue;
    /// <summary>
    /// Boss ids already handed to the flower routine in this run, so each boss is handled only
    /// once.
    /// </summary>
    private readonly HashSet<uint> _flowerBosses = [];
    /// <summary>
    /// Last use per character id and flower number; BeginRun does not clear it, so the cooldown
    /// carries across runs.
    /// </summary>
    private readonly Dictionary<(string, int), DateTime> _flowerUsed = [];
    /// <summary>
    /// MaxValue means the leader is in game, or is not being watched yet.
    /// </summary>
    private DateTime _leaderOutSince = DateTime.MaxValue;
    /// <summary>
    /// Earliest time the next run may begin while Progress.Floor is 0; MinValue lets it begin at
    /// once.
    /// </summary>
    private DateTime _nextRunAt = DateTime.MinValue;
    private readonly PendingTraining _training = new();

    /// <summary>
    /// Loads the saved config and progress before starting the timer, so the first Tick already
    /// sees them; ticking begins at construction even when no run is active.
    /// </summary>
    public HwtCoordinator(System.Windows.Threading.Dispatcher dispatcher, BotManager bots,
        Func<IEnumerable<CharacterEntry>> entries)
    {
        _bots = bots;
        _entries = entries;
        File = HwtStore.Load();
        _timer = new System.Windows.Threading.DispatcherTimer(TickInterval, System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => Tick(), dispatcher);
        _timer.Start();
    }

    public HwtFile File { get; }

    public string StatusText { get; private set; } = string.Empty;

    /// <summary>
    /// Live log: what the bot is doing over a whole run.
    /// </summary>
    public HwtLog Log { get; } = new();

    /// <summary>
    /// Entries are stamped with local time and the floor under way, which is 0 between runs.
    /// </summary>
    private void LogGeneral(HwtLogLevel level, string text)
        => Log.Add(new HwtLogEntry { Time = DateTime.Now, Floor = Progress.Floor, Level = level, Text = text });

    private void LogCharacter(CharacterEntry entry, HwtLogLevel level, string text)
        => Log.Add(new HwtLogEntry { Time = DateTime.Now, Nick = entry.Nick, Floor = Progress.Floor, Level = level, Text = text });

    /// <summary>Fired for start, stop and round result only.</summary>
    public event Action<BoiMilestone, string?>? Milestone;

    /// <summary>
    /// An exception from a subscriber is swallowed, so it cannot stop Start, EndRun or Finish part
    /// way through.
    /// </summary>
    private void RaiseMilestone(BoiMilestone milestone, string? text)
    {
        try { Milestone?.Invoke(milestone, text); }
        catch (Exception) { }
    }

    /// <summary>Last reported state per character, so each one prints to the
    /// log only when something actually changed.</summary>
    private readonly Dictionary<string, string> _lastShown = [];

    /// <summary>
    /// When DebugLog is on, debug lines are logged every time they arrive. The state line is logged
    /// only for active statuses, and only when State and Message differ from what was last shown
    /// for this id. Dead and LeaderLost are logged as warnings, Failed as an error and Done as a
    /// success.
    /// </summary>
    private void LogStatus(CharacterEntry entry, HwtStatus? status)
    {
        if (status == null) return;
        if (Config.DebugLog && status.Debug != null)
            foreach (string line in status.Debug)
                LogCharacter(entry, HwtLogLevel.Info, "· " + line);
        if (!status.Active) return;
        // For example, state Done with an empty message gives the key "Done|", so the same report
        // on later ticks is not logged again.
        string key = status.State + "|" + status.Message;
        if (_lastShown.TryGetValue(entry.Id, out string? last) && last == key) return;
        _lastShown[entry.Id] = key;
        LogCharacter(entry, status.State is "Dead" or "LeaderLost" ? HwtLogLevel.Warning
            : status.State == "Failed" ? HwtLogLevel.Error
            : status.State == "Done" ? HwtLogLevel.Success
            : HwtLogLevel.Info,
            string.IsNullOrEmpty(status.Message) ? Localization.Loc.Get("HwtState" + status.State) : Localization.Loc.Get("HwtState" + status.State) + ": " + status.Message);
    }

    public HwtConfig Config => File.Config;
    public HwtProgress Progress => File.Progress;

    public event Action? Changed;
    public event Action<string>? Message;

    /// <summary>
    /// Writes config and progress together; it is called after nearly every change to Progress, so
    /// the constructor's Load finds the same state.
    /// </summary>
    public void Save() => HwtStore.Save(File);

    /// <summary>Accounts busy with BOI: without a check, the bot's KeepAlive
    /// would start a character that is already running elsewhere.</summary>
    public Func<HashSet<string>>? BoiAccounts { get; set; }

    /// <summary>
    /// Returns a localized error text and changes nothing when a check fails, or null once the
    /// session has started. The checks run in this order: party, leader inside the party, at least
    /// one floor, the gate script file, a script file for every chosen floor, and finally no party
    /// account shared with the BOI accounts.
    /// </summary>
    public string? Start()
    {
        var party = Party();
        if (party.Count == 0) return Localization.Loc.Get("HwtErrNoCharacters");
        if (Leader() == null) return Localization.Loc.Get("HwtErrNoLeader");
        if (Config.Floors.Count == 0) return Localization.Loc.Get("HwtErrNoFloor");
        if (string.IsNullOrWhiteSpace(Config.GateScript) || !System.IO.File.Exists(Config.GateScript))
            return Localization.Loc.Get("HwtErrNoGateScript");
        foreach (int floor in Config.Floors)
            if (!System.IO.File.Exists(FloorScript(floor))) return Localization.Loc.Format("HwtErrNoFloorScript", floor, FloorScript(floor));
        var boi = BoiAccounts?.Invoke() ?? [];
        var conflicts = party.Where(e => boi.Contains(BoiCoordinator.AccountKey(e))).ToList();
        if (conflicts.Count > 0)
            return Localization.Loc.Format("HwtErrBoiConflict", string.Join(", ", conflicts.Select(e => e.Nick)));

        // Floor 0 together with a cleared _nextRunAt makes the Tick call below pick a floor and
        // begin a run at once.
        Progress.Running = true;
        Progress.Floor = 0;
        _nextRunAt = DateTime.MinValue;
        Save();
        string startText = Localization.Loc.Format("HwtLogStarted", party.Count, Leader()!.Nick, string.Join(", ", Config.Floors.OrderBy(f => f)));
        LogGeneral(HwtLogLevel.Info, startText);
        RaiseMilestone(BoiMilestone.Started, startText);
        Tick();
        return null;
    }

    /// <summary>
    /// hwt.stop goes only to connected clients. Tick calls this with byUser false when the party or
    /// the leader disappears, which skips the Stopped milestone.
    /// </summary>
    public void Stop(bool byUser = true)
    {
        Progress.Running = false;
        Progress.Floor = 0;
        Save();
        foreach (CharacterEntry entry in Party())
            if (_bots.Get(entry).IsConnected)
                _bots.SendAsync(entry, "hwt.stop", null);
        StatusText = Localization.Loc.Get("HwtStatusStopped");
        LogGeneral(HwtLogLevel.Info, Localization.Loc.Get("HwtLogStopped"));
        if (byUser) RaiseMilestone(BoiMilestone.Stopped, null);
        Changed?.Invoke();
    }

    /// <summary>Counts still registered are discarded without another day's
    /// wait, for when somebody knows a user is gone for good.</summary>
    public void ResetCounts()
    {
        // Clears the counts of every character on every floor, whether or not a session is
        // running, so NextFloor sees the full limits again.
        Progress.Used.Clear();
        Save();
        LogGeneral(HwtLogLevel.Info, Localization.Loc.Get("HwtLogCountsReset"));
        Changed?.Invoke();
    }

    /// <summary>
    /// Keeps the order of Config.CharacterIds, drops ids with no matching entry and takes at most
    /// eight; a repeated id yields the same entry twice.
    /// </summary>
    public List<CharacterEntry> Party()
    {
        var all = _entries().ToList();
        return Config.CharacterIds
            .Select(id => all.FirstOrDefault(e => e.Id == id))
            .OfType<CharacterEntry>()
            .Take(8)
            .ToList();
    }

    public CharacterEntry? Leader() => Party().FirstOrDefault(e => e.Id == Config.LeaderId);

    /// <summary>
    /// Floor n uses the nth custom path when it is set and not blank. Past the end of the list,
    /// ElementAtOrDefault gives null, which also falls back to the default path under
    /// Data/Scripts/HWT; for floor 2 that is HWT_2_Kat.rbs.
    /// </summary>
    public string FloorScript(int floor)
    {
        string custom = Config.FloorScripts.ElementAtOrDefault(floor - 1) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(custom)) return custom;
        return Path.Combine(AppContext.BaseDirectory, "Data", "Scripts", "HWT", $"HWT_{floor}_Kat.rbs");
    }

    /// <summary>
    /// Five entries per floor while PremiumUntil is later than the current UTC time, two otherwise,
    /// including when no stats have been reported yet.
    /// </summary>
    public int Limit(CharacterEntry entry)
        => _bots.Get(entry).Status?.Stats?.PremiumUntil is { } until && until > DateTime.UtcNow ? 5 : 2;

    /// <summary>Whether the client has reported the premium state yet.</summary>
    public bool IsPremiumKnown(CharacterEntry entry, out bool premium)
    {
        var until = _bots.Get(entry).Status?.Stats?.PremiumUntil;
        premium = until is { } t && t > DateTime.UtcNow;
        return until != null;
    }

    /// <summary>
    /// Counts are stored per id as an array indexed by floor minus one; a missing id or an array
    /// that is too short reads as 0.
    /// </summary>
    public int Used(CharacterEntry entry, int floor)
        => Progress.Used.TryGetValue(entry.Id, out int[] used) && used.Length >= floor ? used[floor - 1] : 0;

    private void SetUsed(CharacterEntry entry, int floor, int count)
    {
        // Creates a three-slot array when none exists or the stored one is shorter, so the
        // caller's floor is expected to be 1 to 3.
        if (!Progress.Used.TryGetValue(entry.Id, out int[]? used) || used.Length < 3)
            Progress.Used[entry.Id] = used = new int[3];
        used[floor - 1] = count;
        Save();
    }

    /// <summary>Lowest floor that still has an attempt left, judged by the
    /// leader alone: everybody else enters together with them.</summary>
    private int NextFloor()
    {
        // For example, with floors 3 and 1, a non-premium leader and Used 2 on floor 1, the result
        // is floor 3. When every floor is at its limit, FirstOrDefault returns 0, which Tick
        // treats as no entries left.
        var leader = Leader();
        if (leader == null) return 0;
        return Config.Floors.OrderBy(f => f).FirstOrDefault(f => Used(leader, f) < Limit(leader));
    }

    /// <summary>Connected, responsive and reported in game.</summary>
    private bool InGame(CharacterEntry entry)
    {
        var instance = _bots.Get(entry);
        return instance.IsConnected && !instance.IsUnresponsive && instance.Status is { InGame: true };
    }

    public string HwtProfile(CharacterEntry entry) => AutomationProfiles.Chosen(Config.Profiles, entry, "HWT");
    public string TrainingProfile(CharacterEntry entry) => AutomationProfiles.Chosen(Config.TrainingProfiles, entry, "Default");

    private void Tick()
    {
        // The daily reset and pending training run on every tick, even while stopped; the run
        // logic below only goes on while Progress.Running is true.
        TickDailyReset();
        _training.Tick(_bots, (entry, text) => LogCharacter(entry, HwtLogLevel.Info, text));
        if (!Progress.Running) return;
        var party = Party();
        var leader = Leader();
        // Losing the whole party or the leader mid-session stops everything without the user-stop
        // milestone.
        if (party.Count == 0 || leader == null) { Stop(false); return; }

        foreach (CharacterEntry entry in party)
        {
            var instance = _bots.Get(entry);
            // A party client that is neither running nor starting is restarted with the run
            // profile, unless the user stopped it. It is also dropped from pending training so the
            // two do not compete.
            if (!instance.IsRunning && !instance.IsStarting && !entry.StoppedByUser)
            {
                AutomationProfiles.SetStartProfile(entry, HwtProfile(entry));
                _training.Remove(entry);
                _bots.StartAsync(entry, false);
            }
        }

        // Floor 0 means between runs: wait out _nextRunAt, then choose and begin the next floor,
        // and run the first TickRun in this same tick.
        if (Progress.Floor == 0)
        {
            if (DateTime.UtcNow < _nextRunAt)
            {
                SetStatus(Localization.Loc.Format("HwtStatusNextRun", (int)Math.Ceiling((_nextRunAt - DateTime.UtcNow).TotalSeconds)));
                return;
            }
            int floor = NextFloor();
            // With no attempts left the session ends, and it goes on to training only when
            // AfterFloor is Training.
            if (floor == 0) { Message?.Invoke(Localization.Loc.Get("HwtMsgNoEntriesLeft")); LogGeneral(HwtLogLevel.Warning, Localization.Loc.Get("HwtMsgNoEntriesLeft")); Finish(Config.AfterFloor == HwtAfterFloor.Training); return; }
            BeginRun(floor);
        }

        TickRun(party, leader);
    }

    /// <summary>
    /// Clears all per-run state before the first TickRun for this floor; without this, ids left in
    /// _seenActive, _counted or _finished from the last run would count or finish members at once.
    /// </summary>
    private void BeginRun(int floor)
    {
        Progress.Floor = floor;
        _counted.Clear();
        _finished.Clear();
        _seenActive.Clear();
        _jobSent.Clear();
        _flowerBosses.Clear();
        _leaderDoneAt = DateTime.MaxValue;
        _leaderOutSince = DateTime.MaxValue;
        _runLost = false;
        Save();
        _lastShown.Clear();
        Message?.Invoke(Localization.Loc.Format("HwtMsgRunStarted", floor));
        LogGeneral(HwtLogLevel.Info, Localization.Loc.Format("HwtMsgRunStarted", floor));
    }

    private void TickRun(List<CharacterEntry> party, CharacterEntry leader)
    {
        int floor = Progress.Floor;
        foreach (CharacterEntry entry in party)
        {
            var status = _bots.Get(entry).Status?.Hwt;
            // A status is used only after it was once active for this floor; before that, it is
            // treated as null for every check below.
            if (status is { Active: true } && status.Floor == floor) _seenActive.Add(entry.Id);
            if (!_seenActive.Contains(entry.Id)) status = null;
            LogStatus(entry, status);

            // Counted once per run, and Math.Min keeps the count at the limit; for example, Used 2
            // with a limit of 2 stays 2.
            if (status is { Entered: true } && status.Floor == floor && _counted.Add(entry.Id))
            {
                SetUsed(entry, floor, Math.Min(Limit(entry), Used(entry, floor) + 1));
                LogCharacter(entry, HwtLogLevel.Success, Localization.Loc.Format("HwtLogEntered", floor, Used(entry, floor), Limit(entry)));
            }
            if (status is { NoRights: true } && status.Floor == floor)
            {
                // The character has no rights to the event right now: the
                // floor counts as used up for them and their part of the run
                // is over.
                if (Used(entry, floor) < Limit(entry)) SetUsed(entry, floor, Limit(entry));
                if (_finished.Add(entry.Id)) LogCharacter(entry, HwtLogLevel.Warning, Localization.Loc.Format("HwtLogNoRights", floor));
            }
            if (status is { Active: false } && status.Floor == floor
                && status.State is "Done" or "LeaderLost" or "Failed" or "NoRights")
                _finished.Add(entry.Id);
            else if (!_finished.Contains(entry.Id) && InGame(entry))
            {
                // Only told to go in once they are actually in the game and
                // either already inside or through their profile.
                _training.Remove(entry);
                var live = _bots.Get(entry).Status?.Hwt;
                // SendJob returns early when the client already runs this floor's job or was sent
                // one within the resend interval, so it may be called on every tick.
                if (live is { Inside: true }
                    || AutomationProfiles.InProfile(entry, HwtProfile(entry), text => LogCharacter(entry, HwtLogLevel.Info, text)))
                    SendJob(entry, leader, floor);
            }
        }

        // A leader that entered and stays out of the game too long ends the
        // run as lost.
        var leaderStatus = _bots.Get(leader).Status?.Hwt;
        // Only a leader whose entry was counted is watched. The first tick out of game starts the
        // clock, 30 seconds out marks the run lost, and being back in game resets the clock.
        if (!_finished.Contains(leader.Id) && _counted.Contains(leader.Id))
        {
            if (!InGame(leader))
            {
                if (_leaderOutSince == DateTime.MaxValue) _leaderOutSince = DateTime.UtcNow;
                else if (DateTime.UtcNow - _leaderOutSince >= LeaderLostLimit)
                {
                    _runLost = true;
                    _finished.Add(leader.Id);
                    Message?.Invoke(Localization.Loc.Format("HwtMsgLeaderLost", leader.Nick));
                    LogCharacter(leader, HwtLogLevel.Error, Localization.Loc.Format("HwtMsgLeaderLost", leader.Nick));
                }
            }
            else _leaderOutSince = DateTime.MaxValue;
        }

        // Flowers are checked on every tick of a run, before the end check, including while the
        // leader is still active.
        TickFlowers(party, leader);

        if (!_finished.Contains(leader.Id))
        {
            SetStatus(Localization.Loc.Format("HwtStatusRun", floor, LeaderText(leader, leaderStatus)));
            return;
        }

        // For example, if the leader finishes at time t, a member still inside holds the run open
        // until that member finishes or until t plus two minutes, after which EndRun goes ahead
        // anyway.
        if (_leaderDoneAt == DateTime.MaxValue) _leaderDoneAt = DateTime.UtcNow;
        var stillInside = party.Where(e => e.Id != leader.Id && !_finished.Contains(e.Id)
            && _bots.Get(e).Status?.Hwt is { Inside: true }).ToList();
        if (stillInside.Count > 0 && DateTime.UtcNow - _leaderDoneAt < MembersOutLimit)
        {
            SetStatus(Localization.Loc.Format("HwtStatusMembersOut", string.Join(", ", stillInside.Select(e => e.Nick))));
            return;
        }
        EndRun(party, leader, leaderStatus);
    }

    /// <summary>
    /// Floor is set to 0 and saved first, so the next Tick treats the run as over. The result text
    /// ranks lost above no rights, and no rights above done. AfterFloor then picks a ten-second
    /// pause, training or a plain stop.
    /// </summary>
    private void EndRun(List<CharacterEntry> party, CharacterEntry leader, HwtStatus? leaderStatus)
    {
        int floor = Progress.Floor;
        Progress.Floor = 0;
        Save();
        foreach (CharacterEntry entry in party.Where(e => _bots.Get(e).IsConnected))
            _bots.SendAsync(entry, "hwt.stop", null);

        bool lost = _runLost;
        // No rights is read only from the leader's latest report, not from the members' reports.
        bool noRights = leaderStatus is { NoRights: true };
        string text = lost ? Localization.Loc.Format("HwtMsgRunLost", floor) : noRights ? Localization.Loc.Format("HwtMsgFloorNoRights", floor) : Localization.Loc.Format("HwtMsgRunDone", floor);
        Message?.Invoke(text);
        // Logged directly with the saved floor, because Progress.Floor is already 0 and LogGeneral
        // would record 0.
        Log.Add(new HwtLogEntry { Time = DateTime.Now, Floor = floor, Level = lost ? HwtLogLevel.Error : noRights ? HwtLogLevel.Warning : HwtLogLevel.Success, Text = text });
        RaiseMilestone(BoiMilestone.RoundDone, text);

        switch (Config.AfterFloor)
        {
            case HwtAfterFloor.NextRun:
                // Progress.Running stays true, so Tick waits out _nextRunAt and then picks the
                // next floor.
                _nextRunAt = DateTime.UtcNow + BetweenRuns;
                break;
            case HwtAfterFloor.Training:
                Finish(true);
                break;
            default:
                Finish(false);
                break;
        }
    }

    /// <summary>
    /// Ends the whole session. With training, every party member is queued with its training
    /// profile, and the pending training keeps ticking after Running turns false.
    /// </summary>
    private void Finish(bool training)
    {
        Progress.Running = false;
        Progress.Floor = 0;
        Save();
        if (training)
            foreach (CharacterEntry entry in Party())
                _training.Add(entry, TrainingProfile(entry));
        LogGeneral(HwtLogLevel.Info, Localization.Loc.Get(training ? "HwtStatusTraining" : "HwtStatusStopped"));
        RaiseMilestone(BoiMilestone.Finished, Localization.Loc.Get(training ? "HwtStatusTraining" : "HwtStatusStopped"));
        SetStatus(Localization.Loc.Get(training ? "HwtStatusTraining" : "HwtStatusStopped"));
    }

    /// <summary>
    /// The job is newline-separated key=value text, and numeric settings are bounded here: wait is
    /// at least 0, reswait at least 5, and flowerrange between 5 and 100, so a FlowerRange of 200
    /// is sent as 100.
    /// </summary>
    private void SendJob(CharacterEntry entry, CharacterEntry leader, int floor)
    {
        var status = _bots.Get(entry).Status?.Hwt;
        if (status is { Active: true } && status.Floor == floor) return;
        if (_jobSent.TryGetValue(entry.Id, out DateTime at) && DateTime.UtcNow - at < JobResendInterval) return;
        // The time is stored before sending, so a send that fails is also repeated only after the
        // interval.
        _jobSent[entry.Id] = DateTime.UtcNow;

        bool isLeader = entry.Id == leader.Id;
        string job = string.Join("\n", new[]
        {
            "role=" + (isLeader ? "leader" : "member"),
            "leader=" + leader.Nick,
            "floor=" + floor,
            "gate=" + Config.GateScript,
            "script=" + FloorScript(floor),
            "size=" + Party().Count,
            "wait=" + Math.Max(0, Config.WaitSeconds),
            "reswait=" + Math.Max(5, Config.ResWaitSeconds),
            "resscroll=" + (Config.UseResScroll ? 1 : 0),
            "debug=" + (Config.DebugLog ? 1 : 0),
            "flowerrange=" + Math.Clamp(Config.FlowerRange, 5, 100),
        });
        _bots.SendAsync(entry, "hwt.start", job);
        LogCharacter(entry, HwtLogLevel.Info, Localization.Loc.Format("HwtLogJob", floor, Localization.Loc.Get(isLeader ? "HwtLeader" : "HwtMember")));
    }

    /// <summary>
    /// Shows just the nick when the leader has no usable status; otherwise it adds the state, with
    /// the message in brackets when there is one.
    /// </summary>
    private static string LeaderText(CharacterEntry leader, HwtStatus? status)
        => status == null ? leader.Nick
            : leader.Nick + ": " + status.State + (string.IsNullOrEmpty(status.Message) ? "" : " (" + status.Message + ")");

    /// <summary>
    /// Changed fires only when the text actually differs, so ticks that report the same status do
    /// not notify listeners again.
    /// </summary>
    private void SetStatus(string text)
    {
        if (StatusText == text) return;
        StatusText = text;
        Changed?.Invoke();
    }

    /// <summary>
    /// Looks up the text for a 1-based flower number, the same numbering used for the flower counts
    /// and the replies.
    /// </summary>
    public static string FlowerName(int number) => Localization.Loc.Get($"HwtFlowerName{number}");

    // ---- flower action --------------------------------------------------

    /// <summary>Leader first, then the rest in entry order.</summary>
    private static List<CharacterEntry> FlowerOrder(List<CharacterEntry> party, CharacterEntry leader)
        => new[] { leader }.Concat(party.Where(e => e.Id != leader.Id)).ToList();

    private void TickFlowers(List<CharacterEntry> party, CharacterEntry leader)
    {
        // The search goes in FlowerOrder for the first member inside that reports a nonzero boss
        // not yet handled in this run.
        if (_flowerBusy || Config.Flowers.Count == 0) return;
        var order = FlowerOrder(party, leader);
        // First boss reported by a party member inside whose flowers have not
        // been used yet in this run.
        var status = order.Select(e => _bots.Get(e).Status?.Hwt).FirstOrDefault(s =>
            s is { Inside: true } && s.Boss != 0
            && !_flowerBosses.Contains(s.Boss));
        if (status == null) return;
        // The boss is marked before the routine starts, so later ticks skip it even if the routine
        // fails.
        _flowerBosses.Add(status.Boss);
        // The starting member rotates from call to call: with four in the party, the fourth call
        // starts at index 3 and the fifth starts at 0 again.
        int turn = _flowerTurn % order.Count;
        _flowerTurn++;
        // Not awaited; _flowerBusy is set before the routine's first await, so TickFlowers cannot
        // start a second round meanwhile.
        _ = UseFlowersAsync(order, turn, status.BossName ?? $"#{status.Boss}");
    }

    private async Task UseFlowersAsync(List<CharacterEntry> order, int turn, string bossName)
    {
        _flowerBusy = true;
        try
        {
            var left = Config.Flowers.Distinct().OrderBy(f => f).ToList();
            LogGeneral(HwtLogLevel.Info, Localization.Loc.Format("HwtLogFlowerBoss", bossName, order[turn].Nick, string.Join(", ", left.Select(FlowerName))));
            // At most one pass, starting at turn and wrapping around. Each member is asked only
            // for flowers still left that it holds and that are off cooldown; flowers it reports
            // used are removed for the members after it.
            for (int step = 0; step < order.Count && left.Count > 0; step++)
            {
                CharacterEntry entry = order[(turn + step) % order.Count];
                var status = _bots.Get(entry).Status?.Hwt;
                if (!InGame(entry) || status is not { Inside: true }) { LogCharacter(entry, HwtLogLevel.Warning, Localization.Loc.Get("HwtLogFlowerNotInside")); continue; }

                var request = new List<int>();
                foreach (int number in left)
                {
                    // status.Flowers is indexed by flower number minus one; a missing array or an
                    // index past its end reads as 0, and that flower is skipped for this member.
                    if ((status.Flowers != null && status.Flowers.Length >= number ? status.Flowers[number - 1] : 0) <= 0) { LogCharacter(entry, HwtLogLevel.Warning, Localization.Loc.Format("HwtLogFlowerMissing", FlowerName(number))); continue; }
                    if (_flowerUsed.TryGetValue((entry.Id, number), out DateTime usedAt)
                        && DateTime.UtcNow - usedAt < FlowerCooldown)
                    { LogCharacter(entry, HwtLogLevel.Warning, Localization.Loc.Format("HwtLogFlowerCooldown", FlowerName(number), (int)Math.Ceiling((FlowerCooldown - (DateTime.UtcNow - usedAt)).TotalMinutes))); continue; }
                    request.Add(number);
                }
                if (request.Count == 0) continue;

                var (error, data) = await _bots.SendWithDataAsync(entry, "hwt.flower", string.Join(",", request));
                if (error != null) { LogCharacter(entry, HwtLogLevel.Warning, Localization.Loc.Format("HwtLogFlowerError", error)); continue; }
                // The reply is ';'-separated key=value parts with comma lists, so
                // "used=1,3;failed=2" gives used [1,3] and failed [2]. A non-numeric item or a
                // repeated key throws, which the catch below logs, ending the round.
                var parsed = (data ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0], p => p[1].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList());
                foreach (int number in parsed.GetValueOrDefault("used") ?? [])
                {
                    _flowerUsed[(entry.Id, number)] = DateTime.UtcNow;
                    left.Remove(number);
                    LogCharacter(entry, HwtLogLevel.Success, Localization.Loc.Format("HwtLogFlowerUsed", FlowerName(number), bossName));
                }
                foreach (int number in parsed.GetValueOrDefault("missing") ?? []) LogCharacter(entry, HwtLogLevel.Warning, Localization.Loc.Format("HwtLogFlowerMissing", FlowerName(number)));
                foreach (int number in parsed.GetValueOrDefault("failed") ?? [])
                {
                    _flowerUsed[(entry.Id, number)] = DateTime.UtcNow; // do not retry the same boss over and over
                    LogCharacter(entry, HwtLogLevel.Warning, Localization.Loc.Format("HwtLogFlowerRefused", FlowerName(number)));
                }
            }
            // Flowers that nobody used in the whole pass are logged as errors for this boss.
            foreach (int number in left) LogGeneral(HwtLogLevel.Error, Localization.Loc.Format("HwtLogFlowerNobody", FlowerName(number), bossName));
        }
        catch (Exception ex)
        {
            LogGeneral(HwtLogLevel.Error, Localization.Loc.Format("HwtLogFlowerError", ex.Message));
        }
        finally
        {
            // Cleared in every case, so a failure cannot block the flower action for the rest of
            // the session.
            _flowerBusy = false;
        }
    }

    // ---- daily limits ---------------------------------------------------

    /// <summary>Counts belong to a calendar day in Turkish time: they are
    /// cleared when that day changes, but not on the very first day seen.</summary>
    private void TickDailyReset()
    {
        string day = TurkishNow().ToString("yyyy-MM-dd");
        if (Progress.Day == day) return;
        // An empty Day means the counts were never dated, so they are kept and only get the date
        // now.
        bool firstSeen = string.IsNullOrEmpty(Progress.Day);
        Progress.Day = day;
        if (!firstSeen) { Progress.Used.Clear(); LogGeneral(HwtLogLevel.Info, Localization.Loc.Get("HwtLogDailyReset")); }
        // Saved on the first day as well, so the date itself is stored.
        Save();
        Changed?.Invoke();
    }

    private static DateTime TurkishNow() => TurkeyTime.Now();
}
