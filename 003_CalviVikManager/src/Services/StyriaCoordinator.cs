/*
 * Runs an arena schedule once on each chosen weekday and drives the selected characters through it
 * from a two-second dispatcher timer. Each tick first advances pending training and remembers job
 * suits and the score. While the schedule runs, a tick then drops a day left unfinished, starts a
 * new day through BeginToday and reopens characters that were switched out. It then dispatches on
 * the phase: Preparing and Registering go to TickPrepare, Battle to TickBattle and Finishing to
 * TickFinish, which ends in Done. Phase and character states persist in a StyriaFile that is saved
 * after each change, while resend, out-of-game and finish timers live only in memory and are
 * cleared when a day begins. Characters are driven by step commands sent to their bots and by the
 * Styria status the bots report back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Protocol;

namespace CalviVik.Manager.Services
{
    /// <summary>
    /// Runs the Styria arena on the chosen days: prepares and registers the
    /// characters, holds them through the battle and handles them afterwards.
    /// </summary>
    public sealed class StyriaCoordinator
    {
        /// <summary>
        /// The timer period. Every limit below is checked only on ticks, so each one takes effect
        /// up to two seconds late.
        /// </summary>
        private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// SendStep resends the same step to a character at most once per this interval, and not at
        /// all while the status shows that step active.
        /// </summary>
        private static readonly TimeSpan JobResendInterval = TimeSpan.FromSeconds(20);
        /// <summary>
        /// EnsureOpen terminates a watched, running character that has stayed out of game this long
        /// without connecting or loading.
        /// </summary>
        private static readonly TimeSpan OutOfGameLimit = TimeSpan.FromMinutes(3);
        /// <summary>
        /// During the battle, an Entered character that has been out of game this long since the
        /// start of its stretch is marked Out and no longer waited for.
        /// </summary>
        private static readonly TimeSpan LostInBattleLimit = TimeSpan.FromMinutes(10);
        /// <summary>
        /// FinishCharacter waits at most this long for the finish step to report Finished before
        /// doing the after step anyway.
        /// </summary>
        private static readonly TimeSpan FinishLimit = TimeSpan.FromMinutes(5);

        private readonly BotManager _bots;
        /// <summary>
        /// Called anew each time it is needed. Characters() narrows it to the configured ids, while
        /// AccountEntries, BusyAccounts, TickReopen and LoadTowns read every entry.
        /// </summary>
        private readonly Func<IEnumerable<CharacterEntry>> _entries;
        private readonly BoiCoordinator _boi;
        private readonly HwtCoordinator _hwt;
        private readonly DispatcherTimer _timer;

        public StyriaLog Log { get; } = new StyriaLog();
        /// <summary>
        /// Holds characters handed over to training after the arena. It is ticked on every timer
        /// tick, even while the schedule is stopped.
        /// </summary>
        private readonly PendingTraining _training = new PendingTraining();

        /// <summary>
        /// Last send time per character and step, in UTC. Because the key includes the step, moving
        /// to a new step sends that step at once.
        /// </summary>
        private readonly Dictionary<(string id, string step), DateTime> _jobSent = new();
        /// <summary>
        /// Start of the latest attempt in an out-of-game stretch, in UTC. It is reset on launch and
        /// on restart, so OutOfGameLimit counts from the newest attempt.
        /// </summary>
        private readonly Dictionary<string, DateTime> _outOfGameSince = new();
        /// <summary>
        /// When each out-of-game stretch began. Launches and restarts reset _outOfGameSince but
        /// not this, so the lost-in-battle limit counts the whole stretch.
        /// </summary>
        private readonly Dictionary<string, DateTime> _outOfGameStart = new();
        /// <summary>
        /// When FinishCharacter began waiting for each character, in UTC. It is set once and
        /// cleared only when a new day begins.
        /// </summary>
        private readonly Dictionary<string, DateTime> _finishSince = new();
        /// <summary>
        /// Ids of siblings that EnsureOpen has already closed today. A sibling is closed and
        /// recorded at most once per day, even if it still shows as running on later ticks.
        /// </summary>
        private readonly HashSet<string> _terminated = new();
        /// <summary>
        /// The last "state|message" seen per character, so that LogStatus reports only changes.
        /// </summary>
        private readonly Dictionary<string, string> _lastShown = new();

        public string StatusText { get; private set; } = string.Empty;
        /// <summary>
        /// The highest remaining battle seconds among connected characters, or -1 when none reports
        /// any. It is refreshed on every tick.
        /// </summary>
        public int RemainingSeconds { get; private set; } = -1;

        /// <summary>
        /// Shared by EnsureOpen and TickReopen, so launches from both are spaced by one throttle.
        /// </summary>
        private readonly LoginThrottle _logins = new();

        public StyriaCoordinator(Dispatcher dispatcher, BotManager bots,
            Func<IEnumerable<CharacterEntry>> entries,
            BoiCoordinator boi, HwtCoordinator hwt)
        {
            _bots = bots;
            _entries = entries;
            _boi = boi;
            _hwt = hwt;

            // Loaded before the timer is created, because the first tick reads Config and
            // Progress.
            File = StyriaStore.Load();

            // ApplicationIdle runs each tick on the dispatcher's thread once it is idle, so ticks
            // never overlap each other or UI calls made on that thread.
            _timer = new DispatcherTimer(TickInterval, DispatcherPriority.ApplicationIdle,
                (_, _) => Tick(), dispatcher);
            _timer.Start();
        }

        public StyriaFile File { get; }
        public StyriaConfig Config => File.Config;
        public StyriaProgress Progress => File.Progress;

        /// <summary>
        /// Raised for anything a view may show: status text, score, phase or character states.
        /// </summary>
        public event Action? Changed;

        /// <summary>
        /// Writes the whole file. It is called after nearly every state change, so a program
        /// restart resumes from the saved phase and character states.
        /// </summary>
        public void Save() => StyriaStore.Save(File);

        private void LogGeneral(HwtLogLevel level, string text)
        {
            Log.Add(new StyriaLogEntry { Time = DateTime.Now, Level = level, Text = text });
        }

        private void LogCharacter(CharacterEntry entry, HwtLogLevel level, string text)
        {
            Log.Add(new StyriaLogEntry { Time = DateTime.Now, Nick = entry.Nick, Level = level, Text = text });
        }

        /// <summary>Reports a day milestone.</summary>
        public event Action<BoiMilestone, string?>? Milestone;

        /// <summary>
        /// Exceptions from subscribers are swallowed, so a failing handler cannot abort Start, Stop
        /// or a tick midway.
        /// </summary>
        private void RaiseMilestone(BoiMilestone milestone, string? text)
        {
            try { Milestone?.Invoke(milestone, text); }
            catch (Exception) { /* reporting never breaks the loop */ }
        }

        // ---------------------------------------------------------------- start/stop

        /// <summary>Returns null on success, otherwise the reason.</summary>
        public string? Start()
        {
            // The checks run in this order, and the first failing one decides the message:
            // characters, town, days, times, then accounts.
            var entries = Characters();
            if (entries.Count == 0) return Loc.Get("StyErrNoCharacters");
            if (string.IsNullOrWhiteSpace(Config.TownPoint)) return Loc.Get("StyErrNoTown");
            if (Config.Days.Count == 0) return Loc.Get("StyErrNoDays");

            if (!TryTime(Config.PrepareTime, out var prepare)
                || !TryTime(Config.RegisterTime, out var register)
                || !TryTime(Config.BattleTime, out var battle))
                return Loc.Get("StyErrTimes");

            // Preparation may coincide with registration, but the battle must come strictly later.
            // For example, 19:50, 19:55, 20:00 passes, while 19:50, 20:00, 20:00 fails.
            if (!(prepare <= register && register < battle)) return Loc.Get("StyErrTimeOrder");

            // Two characters of the same account cannot enter the arena.
            var duplicate = entries.GroupBy(BoiCoordinator.AccountKey).FirstOrDefault(g => g.Count() > 1);
            // Grouping by account key finds the first account that has more than one configured
            // character; only that group's nicks are reported.
            if (duplicate != null)
                return Loc.Format("StyErrSameAccount",
                    string.Join(", ", duplicate.Select(e => e.Nick)));

            // Running is saved before the first tick, so the schedule is still running after a
            // program restart.
            Progress.Running = true;
            Save();

            var startText = Loc.Format("StyLogStarted", entries.Count, DaysText(),
                Config.PrepareTime, Config.RegisterTime, Config.BattleTime);
            LogGeneral(HwtLogLevel.Info, startText);
            RaiseMilestone(BoiMilestone.Started, startText);

            // Ticking at once sets the phase and status without waiting for the timer; Changed
            // follows so views refresh.
            Tick();
            Changed?.Invoke();
            return null;
        }

        public void Stop()
        {
            Progress.Running = false;

            // Only a day in progress has bots holding an arena step. In Idle or Done no stop
            // command is sent and Day is kept.
            if (Progress.Phase is not (StyriaPhase.Idle or StyriaPhase.Done))
            {
                foreach (var entry in Participants().Select(p => p.Entry)
                             .Where(e => _bots.Get(e).IsConnected))
                {
                    // Goes to every connected, non-skipped participant, including those whose
                    // after step is done. Disconnected ones get no command.
                    _bots.SendAsync(entry, "styria.stop");
                }

                Progress.Day = string.Empty; // lets a restart begin the day anew
            }

            // The phase becomes Idle even from Done. After a later Start, BeginToday's done-today
            // check no longer matches, and the time window alone decides for today.
            Progress.Phase = StyriaPhase.Idle;
            Save();

            SetStatus(Loc.Get("StyStatusStopped"));
            LogGeneral(HwtLogLevel.Info, Loc.Get("StyLogStopped"));
            RaiseMilestone(BoiMilestone.Stopped, null);
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------- state

        public List<CharacterEntry> Characters()
        {
            // Taken once, so every configured id is looked up in the same snapshot.
            var all = _entries().ToList();
            // Keeps the order of Config.CharacterIds and drops ids with no current entry; an id
            // listed twice yields the character twice.
            return Config.CharacterIds.Select(id => all.FirstOrDefault(e => e.Id == id))
                .Where(e => e != null).Select(e => e!).ToList();
        }

        /// <summary>
        /// True only while a day is in progress and the character takes part: it has a state for
        /// today that is not Skipped and has not finished its after step.
        /// </summary>
        public bool Uses(CharacterEntry entry)
        {
            if (!Progress.Running) return false;
            if (Progress.Phase is StyriaPhase.Idle or StyriaPhase.Done) return false;
            var state = StateOf(entry);
            return state != null && state.State != StyriaCharState.Skipped && !state.AfterDone;
        }

        public StyriaCharacter? StateOf(CharacterEntry entry)
        {
            return Progress.Characters.TryGetValue(entry.Id, out var state) ? state : null;
        }

        /// <summary>
        /// Configured characters that have a state for today other than Skipped, including those
        /// whose after step is done. StyriaCharacter is a reference type, so changes made through
        /// these tuples land in Progress.Characters.
        /// </summary>
        private List<(CharacterEntry Entry, StyriaCharacter State)> Participants()
        {
            return Characters().Select(e => (e, State: StateOf(e)))
                .Where(p => p.State != null && p.State.State != StyriaCharState.Skipped)
                .ToList()!;
        }

        /// <summary>
        /// Collects account keys, compared ignoring case, from the selected characters of the
        /// BoiCoordinator and the party of the HwtCoordinator, each only while that coordinator
        /// runs.
        /// </summary>
        private HashSet<string> BusyAccounts()
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (_boi.Progress.Running)
            {
                foreach (var entry in _entries().Where(_boi.IsSelected))
                    keys.Add(BoiCoordinator.AccountKey(entry));
            }

            if (_hwt.Progress.Running)
            {
                foreach (var entry in _hwt.Party())
                    keys.Add(BoiCoordinator.AccountKey(entry));
            }

            return keys;
        }

        /// <summary>Every character of the same account (single session).</summary>
        private List<CharacterEntry> AccountEntries(CharacterEntry entry)
        {
            var key = BoiCoordinator.AccountKey(entry);
            // Includes the entry itself. Keys compare ignoring case, as in BusyAccounts.
            return _entries().Where(e => string.Equals(BoiCoordinator.AccountKey(e), key,
                StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private bool InGame(CharacterEntry entry)
        {
            var bot = _bots.Get(entry);
            // A character counts as in game only when it is connected, responsive and reporting
            // InGame; a missing status counts as out.
            return bot.IsConnected && !bot.IsUnresponsive && bot.Status?.InGame == true;
        }

        /// <summary>The profile the character runs the arena with.</summary>
        public string StyriaProfile(CharacterEntry entry)
            => AutomationProfiles.Chosen(Config.Profiles, entry, "Styria");

        public string TrainingProfile(CharacterEntry entry)
            => AutomationProfiles.Chosen(Config.TrainingProfiles, entry, "Default");

        // ---------------------------------------------------------------- tick

        private void Tick()
        {
            // Runs first and whatever Running says, so characters handed to training keep
            // progressing after Stop.
            _training.Tick(_bots, (entry, text) => LogCharacter(entry, HwtLogLevel.Info, text));

            // The job suit and the score are remembered whether or not the schedule runs.
            RememberJobSuits();
            RememberScore();

            if (!Progress.Running) return;

            try
            {
                // The day string and all time-of-day checks use this clock; the per-character
                // timers use DateTime.UtcNow, and log and suit times use DateTime.Now.
                var now = TurkishNow();
                var today = now.ToString("yyyy-MM-dd");

                // A day still in progress when the date changes is abandoned. The phase goes to
                // Idle, so BeginToday decides about the new date on this same tick.
                if (Progress.Day != today
                    && Progress.Phase is not (StyriaPhase.Idle or StyriaPhase.Done))
                {
                    LogGeneral(HwtLogLevel.Warning, Loc.Get("StyLogUnfinished"));
                    Progress.Phase = StyriaPhase.Idle;
                    Save();
                }

                // BeginToday runs only in Idle or Done and returns true only when it has just set
                // Preparing. Otherwise the tick ends here, so TickReopen runs only while a day is
                // in progress.
                if (Progress.Phase is StyriaPhase.Idle or StyriaPhase.Done
                    && !BeginToday(now, today))
                    return;

                // Runs before the phase step, so a sibling whose participant finished on the
                // previous tick can be relaunched now.
                TickReopen();

                switch (Progress.Phase)
                {
                    case StyriaPhase.Preparing:
                    case StyriaPhase.Registering:
                        TickPrepare(now);
                        break;
                    case StyriaPhase.Battle:
                        TickBattle();
                        break;
                    case StyriaPhase.Finishing:
                        TickFinish();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends this tick with an error log; the timer keeps running and the
                // next tick starts over.
                LogGeneral(HwtLogLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Remembers each character's job suit as seen in game; an unchanged
        /// suit has its time refreshed every 10 minutes at most.
        /// </summary>
        private void RememberJobSuits()
        {
            // Collects changes so the file is saved at most once per tick.
            var changed = false;
            foreach (var entry in Characters())
            {
                var bot = _bots.Get(entry);
                // Only a connected, in-game status yields a suit; otherwise the last known suit
                // and its time are kept.
                var suit = bot.IsConnected && bot.Status?.InGame == true
                    ? bot.Status.Styria?.JobSuit : null;
                if (string.IsNullOrEmpty(suit)) continue;

                if (Progress.JobSuits.TryGetValue(entry.Id, out var known) && known.State == suit)
                {
                    // For example, a suit first seen at 19:00 keeps 19:00 when seen again at
                    // 19:05; seen at 19:10, its time becomes 19:10 and the file is saved.
                    if (DateTime.Now - known.Time >= TimeSpan.FromMinutes(10))
                    {
                        known.Time = DateTime.Now;
                        changed = true;
                    }
                }
                else
                {
                    Progress.JobSuits[entry.Id] = new StyriaJobSuit { State = suit, Time = DateTime.Now };
                    changed = true;
                }
            }

            if (changed) Save();
        }

        /// <summary>
        /// Takes the round's score from the newest status seen, and the
        /// seconds left of the battle from the highest one.
        /// </summary>
        private void RememberScore()
        {
            StyriaStatus? newest = null;
            var remaining = -1;

            foreach (var entry in Characters())
            {
                var bot = _bots.Get(entry);
                var status = bot.IsConnected ? bot.Status?.Styria : null;
                if (status == null) continue;

                // Only statuses with a time and a non-negative hunter score compete, and the
                // latest ScoreAt across characters wins.
                if (status.ScoreAt is { } at && status.ScoreHunter >= 0
                    && (newest == null || at > newest.ScoreAt))
                    newest = status;

                // The remaining seconds may come from a different character than the score.
                if (status.RemainingSeconds > remaining) remaining = status.RemainingSeconds;
            }

            RemainingSeconds = remaining;
            if (newest == null) return;

            // Converted to local time so it compares with the saved Time.
            var time = newest.ScoreAt!.Value.ToLocalTime();
            var known = Progress.Score;
            // A score must be more than a second newer than the known one. With a known time of
            // 20:05:10, a status at 20:05:11 is skipped and one at 20:05:11.5 is taken.
            if (known != null && known.Time >= time.AddSeconds(-1)) return;  // nothing new

            // A newer time with the same scores still replaces Progress.Score below, but only in
            // memory until the next Save.
            var changed = known == null
                || known.Hunter != newest.ScoreHunter
                || known.Thief != newest.ScoreThief;

            Progress.Score = new StyriaScore
            {
                Hunter = newest.ScoreHunter,
                Thief = newest.ScoreThief,
                Time = time,
            };

            // Saved only when a score changed and at least a minute has passed since the previous
            // score's time, or when there was none. For example, a change 30 seconds after the
            // previous score stays in memory, while one 90 seconds after it is saved.
            if (changed && (known == null || time - known.Time >= TimeSpan.FromMinutes(1)))
                Save();

            // Announced on every new score, not only on a saved one.
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns the stored object itself, whose Time RememberJobSuits refreshes.
        /// </summary>
        public StyriaJobSuit? LastJobSuit(CharacterEntry entry)
            => Progress.JobSuits.TryGetValue(entry.Id, out var j) ? j : null;

        /// <summary>
        /// Decides whether today's run starts now. It returns false with a status when today is
        /// already Done, today is not a chosen day, the times do not parse, it is before
        /// preparation, or the entry window has passed; a missed day is marked Done once. Otherwise
        /// it clears the day's state, marks busy or user-stopped characters Skipped, sets Preparing
        /// and returns true.
        /// </summary>
        private bool BeginToday(DateTime now, string today)
        {
            if (Progress.Day == today && Progress.Phase == StyriaPhase.Done)
            {
                SetStatus(Loc.Format("StyStatusDoneToday", NextText(now)));
                return false;
            }

            // Times that do not parse are treated like a day that is not chosen.
            if (!Config.Days.Contains(now.DayOfWeek)
                || !TryTime(Config.PrepareTime, out var prepare)
                || !TryTime(Config.BattleTime, out var battle))
            {
                SetStatus(Loc.Format("StyStatusNext", NextText(now)));
                return false;
            }

            if (now.TimeOfDay < prepare)
            {
                SetStatus(Loc.Format("StyStatusNext", NextText(now)));
                return false;
            }

            // The last moment to start is the battle time plus EnterWaitMinutes, with negative
            // values read as zero. For example, with a battle at 20:00 and 5 minutes, the day
            // still starts at 20:04, but at 20:05 it is marked missed.
            if (now.TimeOfDay >= battle + TimeSpan.FromMinutes(Math.Max(0, Config.EnterWaitMinutes)))
            {
                // Logged and saved only the first time for this date; later ticks just repeat the
                // status.
                if (Progress.Day != today)
                {
                    Progress.Day = today;
                    Progress.Phase = StyriaPhase.Done;
                    Save();
                    LogGeneral(HwtLogLevel.Warning, Loc.Get("StyLogMissed"));
                }
                SetStatus(Loc.Format("StyStatusDoneToday", NextText(now)));
                return false;
            }

            // Character states and every in-memory timer are cleared, so nothing from an earlier
            // day or a stopped run carries over.
            Progress.Day = today;
            Progress.Characters.Clear();
            _jobSent.Clear();
            _outOfGameSince.Clear();
            _outOfGameStart.Clear();
            _finishSince.Clear();
            _terminated.Clear();
            _lastShown.Clear();

            // Another running feature may make the whole day skipped.
            if (_boi.Progress.Running || _hwt.Progress.Running)
            {
                // With any other Busy setting, only characters whose account is busy are skipped
                // below.
                if (Config.Busy == StyriaBusy.SkipDay)
                {
                    Progress.Phase = StyriaPhase.Done;
                    Save();
                    LogGeneral(HwtLogLevel.Warning, Loc.Get("StyLogBusyDay"));
                    SetStatus(Loc.Format("StyStatusDoneToday", NextText(now)));
                    return false;
                }
            }

            // Empty when neither coordinator runs, so no account is treated as busy.
            var busy = BusyAccounts();

            foreach (var entry in Characters())
            {
                // A character that is not skipped keeps this new state's defaults, which
                // TickPrepare picks up.
                var state = new StyriaCharacter();

                // A busy account skips every configured character that belongs to it.
                if (busy.Contains(BoiCoordinator.AccountKey(entry)))
                {
                    state.State = StyriaCharState.Skipped;
                    state.Note = Loc.Get("StyNoteBusy");
                    LogCharacter(entry, HwtLogLevel.Warning, Loc.Get("StyLogBusyCharacter"));
                }
                else if (entry.StoppedByUser)
                {
                    // Stopped by the user: skipped for the day.
                    state.State = StyriaCharState.Skipped;
                    state.Note = Loc.Get("StyNoteStoppedByUser");
                    LogCharacter(entry, HwtLogLevel.Warning, Loc.Get("StyNoteStoppedByUser"));
                }

                // Every configured character gets a state for today, skipped or not.
                Progress.Characters[entry.Id] = state;
            }

            Progress.Phase = StyriaPhase.Preparing;
            Save();

            // The count excludes skipped characters.
            LogGeneral(HwtLogLevel.Info, Loc.Format("StyLogPrepare", Participants().Count));
            Changed?.Invoke();
            return true;
        }

        // ---------------------------------------------------------------- preparation

        private void TickPrepare(DateTime now)
        {
            TryTime(Config.RegisterTime, out var registerAt);
            TryTime(Config.BattleTime, out var battleAt);

            // Once the battle time plus the enter wait has passed, preparation ends. CheckEntered
            // classifies each participant and moves to Battle, and no preparation work is done on
            // this tick.
            if (now.TimeOfDay >= battleAt + TimeSpan.FromMinutes(Math.Max(0, Config.EnterWaitMinutes)))
            {
                CheckEntered();
                return;
            }

            // Registering is entered once at register time and saved, so later ticks and program
            // restarts keep it.
            if (Progress.Phase == StyriaPhase.Preparing && now.TimeOfDay >= registerAt)
            {
                Progress.Phase = StyriaPhase.Registering;
                Save();
                LogGeneral(HwtLogLevel.Info, Loc.Get("StyLogRegisterTime"));
            }

            // For each participant: log its status, detect entry into the arena, make sure it is
            // in game, then act on its state.
            foreach (var (entry, state) in Participants())
            {
                var bot = _bots.Get(entry);
                var status = bot.Status?.Styria;
                // Status lines are logged even for characters whose after step is done.
                LogStatus(entry, status);
                if (state.AfterDone) continue;

                // Being reported inside the arena marks the character Entered from any state, even
                // before battle time.
                if (status != null && status.Inside && state.State != StyriaCharState.Entered)
                {
                    state.State = StyriaCharState.Entered;
                    Save();
                    LogCharacter(entry, HwtLogLevel.Success, Loc.Get("StyLogEntered"));
                }

                // A character not yet in game gets no step this tick, while EnsureOpen works on
                // opening or restarting it.
                if (!EnsureOpen(entry, state)) continue;

                switch (state.State)
                {
                    case StyriaCharState.Pending:
                    case StyriaCharState.Preparing:
                        // In game now: a pending character starts preparing.
                        if (state.State == StyriaCharState.Pending)
                        {
                            state.State = StyriaCharState.Preparing;
                            Save();
                        }

                        _training.Remove(entry);   // the arena takes over from pending training

                        // Inside the arena the profile is not checked.
                        if (status?.Inside != true && !AutomationProfiles.InProfile(
                            entry, StyriaProfile(entry),
                            text => LogCharacter(entry, HwtLogLevel.Info, text)))
                            break;

                        // Asked for on every tick; SendStep holds back repeats within the resend
                        // interval.
                        SendStep(entry, "prepare");

                        // Both the step and the state must match exactly, so a result left over
                        // from another step is ignored.
                        if (status?.Step == "prepare" && status.State == "Ready")
                        {
                            state.State = StyriaCharState.Ready;
                            Save();
                            LogCharacter(entry, HwtLogLevel.Success, Loc.Get("StyLogReady"));
                        }
                        else if (status?.Step == "prepare" && status.State == "NoSuit")
                        {
                            state.State = StyriaCharState.NoSuit;
                            state.Note = status.Message ?? string.Empty;
                            Save();
                            LogCharacter(entry, HwtLogLevel.Error, Loc.Format("StyLogNoSuit", status.Message));
                        }
                        break;

                    case StyriaCharState.Ready:
                        // Ready characters register only from register time on; before that,
                        // prepare keeps being sent.
                        if (Progress.Phase == StyriaPhase.Registering)
                        {
                            SendStep(entry, "register");
                            if (status?.Step == "register" && status.State == "Registered")
                            {
                                state.State = StyriaCharState.Registered;
                                Save();
                                LogCharacter(entry, HwtLogLevel.Success, Loc.Format("StyLogRegistered", status.Message));
                            }
                            else if (status?.Step == "register" && status.State == "RegisterFailed")
                            {
                                state.State = StyriaCharState.RegisterFailed;
                                state.Note = status.Message ?? string.Empty;
                                Save();
                                LogCharacter(entry, HwtLogLevel.Error,
                                    Loc.Format("StyLogRegisterFailed", Config.RegisterTries, status.Message));
                            }
                        }
                        else
                        {
                            // Before registration time the character stays prepared.
                            SendStep(entry, "prepare");
                        }
                        break;

                    case StyriaCharState.Registered:
                    case StyriaCharState.Entered:
                        SendStep(entry, "hold");
                        break;

                    case StyriaCharState.RegisterFailed:
                    case StyriaCharState.NoSuit:
                        // In Immediately mode a failed character goes to its after step during
                        // preparation; otherwise it holds until the battle phase handles it.
                        if (Config.NotEntered == StyriaNotEntered.Immediately)
                            FinishCharacter(entry, state);
                        else
                            SendStep(entry, "hold");
                        break;
                }
            }
        }

        /// <summary>
        /// Runs once, when the entry window closes. A participant whose after step is not done
        /// counts as entered if it is already marked Entered, is reported inside, or is reported
        /// entered while on the register or hold step; every other one becomes NotEntered with a
        /// reason. The states are saved together with the move to Battle.
        /// </summary>
        private void CheckEntered()
        {
            foreach (var (entry, state) in Participants())
            {
                if (state.AfterDone) continue;

                var status = _bots.Get(entry).Status?.Styria;
                var entered = state.State == StyriaCharState.Entered
                              || status?.Inside == true
                              || (status?.Entered == true && status.Step is "register" or "hold");

                if (entered)
                {
                    if (state.State != StyriaCharState.Entered)
                        LogCharacter(entry, HwtLogLevel.Success, Loc.Get("StyLogEntered"));
                    state.State = StyriaCharState.Entered;
                    continue;
                }

                // The reason keeps a failure's own note, such as a NoSuit message. A Registered
                // character that was not taken in gets StyNoteNotTaken, and Pending, Preparing or
                // Ready ones get StyNoteNotReady.
                var note = state.State switch
                {
                    StyriaCharState.Registered => Loc.Get("StyNoteNotTaken"),
                    StyriaCharState.RegisterFailed or StyriaCharState.NoSuit => state.Note,
                    _ => Loc.Get("StyNoteNotReady"),
                };
                state.State = StyriaCharState.NotEntered;
                state.Note = note;
                LogCharacter(entry, HwtLogLevel.Warning, Loc.Format("StyLogNotEntered", note));
            }

            Progress.Phase = StyriaPhase.Battle;
            Save();

            LogGeneral(HwtLogLevel.Info, Loc.Format("StyLogBattle",
                Participants().Count(p => p.State.State == StyriaCharState.Entered)));
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------- battle

        private void TickBattle()
        {
            // Taken once, but the tuples share the state objects, so the counts below see states
            // changed in this loop.
            var participants = Participants();

            foreach (var (entry, state) in participants)
            {
                var bot = _bots.Get(entry);
                var status = bot.Status?.Styria;
                LogStatus(entry, status);
                if (state.AfterDone) continue;

                switch (state.State)
                {
                    case StyriaCharState.Entered:
                        // While out of game, the character stays Entered until the stretch reaches
                        // LostInBattleLimit. For example, out from 20:10 with restarts at 20:13
                        // and 20:16, it becomes Out at 20:20.
                        if (!EnsureOpen(entry, state))
                        {
                            // Out of game too long: not waited for any more
                            if (!_outOfGameStart.ContainsKey(entry.Id)
                                || DateTime.UtcNow - _outOfGameStart[entry.Id] < LostInBattleLimit)
                                break;

                            state.State = StyriaCharState.Out;
                            Save();
                            LogCharacter(entry, HwtLogLevel.Warning, Loc.Get("StyLogLostInBattle"));
                            break;
                        }

                        // A status that is not inside means the character has left the arena; it
                        // stays Out for the rest of the battle.
                        if (status != null && !status.Inside)
                        {
                            state.State = StyriaCharState.Out;      // out, to the end
                            Save();
                            LogCharacter(entry, HwtLogLevel.Info, Loc.Get("StyLogOut"));
                            break;
                        }

                        SendStep(entry, "hold");
                        break;

                    case StyriaCharState.NotEntered:
                        // Not in the arena: finished now, or kept holding until the battle ends.
                        if (Config.NotEntered == StyriaNotEntered.Immediately) FinishCharacter(entry, state);
                        else if (EnsureOpen(entry, state)) SendStep(entry, "hold");
                        break;

                    case StyriaCharState.Out:
                        // Left the arena: kept open and holding until the battle ends.
                        if (EnsureOpen(entry, state))
                            SendStep(entry, "hold");
                        break;
                }
            }

            // The battle lasts as long as any participant is Entered; NotEntered and Out
            // characters do not keep it going.
            if (participants.Any(p => p.State.State == StyriaCharState.Entered))
            {
                var fighting = participants.Count(p => p.State.State == StyriaCharState.Entered);
                SetStatus(Loc.Format("StyStatusBattle", fighting));
                return;
            }

            // Once no participant is Entered, Finishing begins on the next tick. The score logged
            // is the one RememberScore last kept.
            Progress.Phase = StyriaPhase.Finishing;
            Save();

            LogGeneral(HwtLogLevel.Info, Loc.Get("StyLogOver"));
            var score = Progress.Score;
            if (score != null) LogGeneral(HwtLogLevel.Success, Loc.Format("StyLogScore", score.Hunter, score.Thief));
            RaiseMilestone(BoiMilestone.Finished,
                score != null ? Loc.Format("StyLogScore", score.Hunter, score.Thief) : Loc.Get("StyLogOver"));
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------- after

        private void TickFinish()
        {
            // Copied before FinishCharacter changes the states.
            foreach (var (entry, state) in Participants().Where(p => !p.State.AfterDone).ToList())
            {
                LogStatus(entry, _bots.Get(entry).Status?.Styria);
                FinishCharacter(entry, state);
            }

            // Characters still waiting for the finish step, or for its limit, keep the phase in
            // Finishing; they are handled again on each tick.
            if (Participants().Any(p => !p.State.AfterDone))
            {
                SetStatus(Loc.Get("StyStatusFinishing"));
                return;
            }

            Progress.Phase = StyriaPhase.Done;
            Save();

            LogGeneral(HwtLogLevel.Success, Loc.Get("StyLogDone"));
            RaiseMilestone(BoiMilestone.Finished, Loc.Get("StyLogDone"));
            SetStatus(Loc.Format("StyStatusDoneToday", NextText(TurkishNow())));
            Changed?.Invoke();
        }

        /// <summary>
        /// Does the after-arena handling for one character and is called on each tick until it sets
        /// AfterDone. It first waits, from its first call and for at most FinishLimit, for a
        /// Finished status on the finish step or an empty step, sending finish while the character
        /// is in game. Then Config.After decides: Training closes a window the manager opened or
        /// hands the character to pending training, Logout closes it, and any other value leaves it
        /// where it is.
        /// </summary>
        private void FinishCharacter(CharacterEntry entry, StyriaCharacter state)
        {
            if (state.AfterDone) return;

            var bot = _bots.Get(entry);

            // The window is closed: nothing left to do.
            if (!bot.IsRunning && !bot.IsStarting)
            {
                Done(entry, state, Loc.Get("StyLogAfterClosed"));
                return;
            }

            // The wait for the finish step starts once.
            if (!_finishSince.ContainsKey(entry.Id)) _finishSince[entry.Id] = DateTime.UtcNow;

            // An empty step also counts, so a status reporting Finished without a step name ends
            // the wait.
            var arrived = bot.Status?.Styria is { Step: "finish" or "" } s && s.State == "Finished";
            // For example, first called at 20:30:00, it stops waiting at 20:35:00 or later.
            var gaveUp = DateTime.UtcNow - _finishSince[entry.Id] >= FinishLimit;
            if (!arrived && !gaveUp)
            {
                // While waiting, a closed character is reopened through EnsureOpen, and only a
                // character in game is sent finish.
                if (EnsureOpen(entry, state)) SendStep(entry, "finish");
                return;
            }

            if (gaveUp && !arrived) LogCharacter(entry, HwtLogLevel.Warning, Loc.Get("StyLogFinishSlow"));

            switch (Config.After)
            {
                case StyriaAfter.Training:
                    if (state.OpenedByManager)
                    {
                        // Opened only for the arena: closed, and started with the
                        // training profile next time.
                        Close(entry);
                        // The next launch of this character uses the training profile.
                        AutomationProfiles.SetStartProfile(entry, TrainingProfile(entry));
                        Done(entry, state, Loc.Get("StyLogAfterClosedOpened"));
                    }
                    else
                    {
                        _training.Add(entry, TrainingProfile(entry));
                        Done(entry, state, Loc.Get("StyLogAfterTraining"));
                    }
                    break;

                case StyriaAfter.Logout:
                    Close(entry);
                    AutomationProfiles.SetStartProfile(entry, TrainingProfile(entry));
                    Done(entry, state, Loc.Get("StyLogAfterLogout"));
                    break;

                default:
                    Done(entry, state, Loc.Get("StyLogAfterTown"));
                    break;
            }
        }

        /// <summary>
        /// Marks the after step done and turns the state into Done, except for RegisterFailed,
        /// NoSuit and NotEntered, which are kept.
        /// </summary>
        private void Done(CharacterEntry entry, StyriaCharacter state, string text)
        {
            state.AfterDone = true;
            if (state.State is not (StyriaCharState.RegisterFailed or StyriaCharState.NoSuit
                or StyriaCharState.NotEntered))
                state.State = StyriaCharState.Done;
            Save();

            LogCharacter(entry, HwtLogLevel.Info, text);
            Changed?.Invoke();
        }

        /// <summary>
        /// Opens a character again that was closed to make room for a
        /// participant of the same account, once that participant is done.
        /// </summary>
        private void TickReopen()
        {
            // Progress.SwitchedOut maps the id of each closed character to the participant it was
            // closed for.
            if (Progress.SwitchedOut.Count == 0) return;

            var all = _entries().ToList();

            // Copied because records are removed inside the loop.
            foreach (var (otherId, participantId) in Progress.SwitchedOut.ToList())
            {
                var other = all.FirstOrDefault(e => e.Id == otherId);
                var participant = all.FirstOrDefault(e => e.Id == participantId);
                var participantState = participant == null ? null : StateOf(participant);

                // The participant is still busy with today's arena.
                if (other != null && participant != null && participantState != null
                    && !participantState.AfterDone
                    && Progress.Phase is not (StyriaPhase.Idle or StyriaPhase.Done))
                    continue;

                // A character that no longer exists, disabled reopening, or a user stop drops the
                // record without a relaunch. This is reached once the participant is gone, has
                // finished, or the day is over.
                if (other == null || !Config.ReopenSwitchedOut || other.StoppedByUser)
                {
                    Progress.SwitchedOut.Remove(otherId);
                    Save();
                    continue;
                }

                // The participant is still open: wait if the arena will close it,
                // otherwise the other character stays closed.
                if (participant != null
                    && (_bots.Get(participant).IsRunning || _bots.Get(participant).IsStarting))
                {
                    // The participant will close itself when After is Logout, or when After is
                    // Training and the manager opened it. In those cases the record waits; in any
                    // other case it is dropped with a warning.
                    var closedAfterArena = Config.After == StyriaAfter.Logout
                                           || participantState != null && participantState.OpenedByManager
                                           && Config.After == StyriaAfter.Training;

                    if (!closedAfterArena)
                    {
                        LogCharacter(other, HwtLogLevel.Warning,
                            Loc.Format("StyLogReopenSkipped", participant.Nick));
                        Progress.SwitchedOut.Remove(otherId);
                        Save();
                    }
                    continue;
                }

                // The other character is already running or starting, so there is nothing to
                // reopen.
                if (_bots.Get(other).IsRunning || _bots.Get(other).IsStarting)
                {
                    Progress.SwitchedOut.Remove(otherId);
                    Save();
                    continue;
                }

                // When no login may start yet, the record stays and is tried again on a later
                // tick.
                if (!LoginTurn()) continue;

                LogCharacter(other, HwtLogLevel.Info, Loc.Get("StyLogReopen"));
                _bots.StartAsync(other);
                Progress.SwitchedOut.Remove(otherId);
                Save();
            }
        }

        /// <summary>
        /// Unwatching comes first, so the restart check in EnsureOpen, which requires Watched,
        /// leaves the closed bot alone.
        /// </summary>
        private void Close(CharacterEntry entry)
        {
            _bots.Unwatch(entry);
            _bots.Terminate(entry);
        }

        /// <summary>
        /// Keeps the character in game: opens it when closed, closing another open
        /// character of the same account first, and restarts it when it stays out
        /// of game too long. True once it is in the game.
        /// </summary>
        private bool EnsureOpen(CharacterEntry entry, StyriaCharacter state)
        {
            // Called on each tick for every participant that needs the game; it returns false
            // while opening, switching or restarting is still under way.
            var bot = _bots.Get(entry);
            if (InGame(entry))
            {
                _outOfGameSince.Remove(entry.Id);
                _outOfGameStart.Remove(entry.Id);
                return true;
            }

            // The times are set once per out-of-game stretch and cleared when the character is
            // back in game. The restart limit counts from the first, the lost-in-battle limit from
            // the second.
            if (!_outOfGameSince.ContainsKey(entry.Id)) _outOfGameSince[entry.Id] = DateTime.UtcNow;
            // Unlike _outOfGameSince, this is never reset by a launch or restart, so it keeps the
            // stretch's first moment.
            _outOfGameStart.TryAdd(entry.Id, DateTime.UtcNow);

            // A user-stopped character is neither opened nor restarted, though its out-of-game
            // times keep running.
            if (entry.StoppedByUser) return false;

            if (!bot.IsRunning && !bot.IsStarting)
            {
                // One window per account: another open character of the account is
                // closed first and remembered for reopening.
                var siblings = AccountEntries(entry)
                    .Where(e => e.Id != entry.Id && _bots.Get(e).IsRunning).ToList();

                // Returns right after closing. The character itself launches on a later tick, once
                // no sibling still runs; a sibling already in _terminated is not closed again, but
                // still holds off the launch.
                if (siblings.Count > 0)
                {
                    foreach (var other in siblings)
                    {
                        if (!_terminated.Add(other.Id)) continue;
                        LogCharacter(other, HwtLogLevel.Info,
                            Loc.Format("StyLogSwitchOut", entry.Nick));
                        Close(other);

                        // Recorded against this participant, so TickReopen can start the sibling
                        // again once the participant is done.
                        Progress.SwitchedOut[other.Id] = entry.Id;
                        Save();
                    }
                    return false;
                }

                if (!LoginTurn()) return false;

                // Tells FinishCharacter and TickReopen that this window was opened for the arena.
                state.OpenedByManager = true;
                Save();

                LogCharacter(entry, HwtLogLevel.Info, Loc.Get("StyLogOpening"));
                // The arena profile is set before launch, so the new session starts with it.
                AutomationProfiles.SetStartProfile(entry, StyriaProfile(entry));
                _bots.StartAsync(entry);
                // The launch resets the restart clock, giving the character the full
                // OutOfGameLimit to get in game. For example, launched at 20:00:00, it is not
                // restarted before 20:03:00.
                _outOfGameSince[entry.Id] = DateTime.UtcNow;
                return false;
            }

            // Running but out of game too long: restart it
            var status = bot.Status;
            // Only a watched, running bot that is not connecting or loading is restarted. It is
            // only terminated here; a later tick that finds it closed launches it again through
            // the branch above.
            if (bot.Watched && bot.IsRunning && status?.Connecting != true && status?.Loading != true
                && DateTime.UtcNow - _outOfGameSince[entry.Id] >= OutOfGameLimit)
            {
                LogCharacter(entry, HwtLogLevel.Warning, Loc.Get("StyLogRestart"));
                _bots.Terminate(entry);
                _outOfGameSince[entry.Id] = DateTime.UtcNow;
            }

            return false;
        }

        /// <summary>
        /// Spaces out logins. True once a login may start now.
        /// </summary>
        private bool LoginTurn() => _logins.Turn();

        /// <summary>
        /// Sends "styria.start" with the step and the arena settings, unless the character already
        /// runs that step, the finish step has already finished, or the same step was sent less
        /// than JobResendInterval ago.
        /// </summary>
        private void SendStep(CharacterEntry entry, string step)
        {
            var status = _bots.Get(entry).Status?.Styria;
            if (status is { Active: true } && status.Step == step) return;   // already running this step

            // A finished finish step is not sent again.
            if (step == "finish" && status?.State == "Finished") return;

            // For example, prepare sent at 20:00:00 is held back until 20:00:20 although it is
            // asked for on each tick, while a register step goes out at once because its key
            // differs.
            if (_jobSent.TryGetValue((entry.Id, step), out var at) && DateTime.UtcNow - at < JobResendInterval)
                return;

            _jobSent[(entry.Id, step)] = DateTime.UtcNow;

            // Newline-separated key=value lines. Tries are clamped to 1–20 and the interval to
            // 5–600 seconds, so a RegisterTries of 50 sends tries=20 and an interval of 2 sends
            // interval=5.
            var data = string.Join("\n",
                $"step={step}",
                $"meet={Config.TownPoint}",
                $"tries={Math.Clamp(Config.RegisterTries, 1, 20)}",
                $"interval={Math.Clamp(Config.RegisterIntervalSeconds, 5, 600)}",
                $"unequip={(Config.UnequipSuit ? 1 : 0)}",
                $"debug={(Config.DebugLog ? 1 : 0)}");

            _bots.SendAsync(entry, "styria.start", data);

            // Only when debugging
            if (Config.DebugLog)
                LogCharacter(entry, HwtLogLevel.Info, Loc.Format("StyLogStep", step));
        }

        private void LogStatus(CharacterEntry entry, StyriaStatus? status)
        {
            if (status == null) return;

            // The module's debug lines, only when debugging is on.
            if (Config.DebugLog && status.Debug != null)
                foreach (var line in status.Debug)
                    LogCharacter(entry, HwtLogLevel.Info, "· " + line);

            // An inactive status does not update _lastShown.
            if (!status.Active) return;

            var shown = status.State + "|" + status.Message;
            // Repeats are dropped even with debugging off, so turning debugging on mid-step shows
            // only the next change.
            if (_lastShown.TryGetValue(entry.Id, out var previous) && previous == shown) return;
            _lastShown[entry.Id] = shown;

            if (!Config.DebugLog) return;
            LogCharacter(entry, HwtLogLevel.Info, string.IsNullOrEmpty(status.Message)
                ? status.State : status.State + ": " + status.Message);
        }

        /// <summary>
        /// Ticks set the status over and over; Changed is raised only when the text actually
        /// differs.
        /// </summary>
        private void SetStatus(string text)
        {
            if (StatusText == text) return;
            StatusText = text;
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------- formatting

        public static bool TryTime(string? text, out TimeSpan time)
            => TimeSpan.TryParseExact(text?.Trim() ?? string.Empty, "hh\\:mm",
                   CultureInfo.InvariantCulture, out time) && time < TimeSpan.FromDays(1);

        /// <summary>
        /// Lists the days Monday first: ((int)d + 6) % 7 maps Monday (1) to 0 and Sunday (0) to 6.
        /// All seven days read as a single every-day text.
        /// </summary>
        public string DaysText()
        {
            if (Config.Days.Count == 7) return Loc.Get("StyEveryDay");
            return string.Join(", ", Config.Days.OrderBy(d => ((int)d + 6) % 7)
                .Select(d => Loc.Get("StyDay" + d)));
        }

        /// <summary>
        /// Returns the next run's preparation time by searching today and the next seven days.
        /// Today counts only before its preparation time and when no run has used today's date.
        /// Offset 7 covers the same weekday next week: with only Monday chosen and now Monday
        /// 21:00, offsets 0 to 6 are skipped and next Monday is returned.
        /// </summary>
        public string NextText(DateTime now)
        {
            // A dash when there are no days or the preparation time does not parse.
            if (Config.Days.Count == 0 || !TryTime(Config.PrepareTime, out var prepare)) return "—";

            var today = now.ToString("yyyy-MM-dd");
            for (var offset = 0; offset <= 7; offset++)
            {
                var day = now.Date.AddDays(offset);
                if (!Config.Days.Contains(day.DayOfWeek)) continue;
                if (offset == 0 && (now.TimeOfDay >= prepare || Progress.Day == today)) continue;

                return offset == 0
                    ? Loc.Format("StyToday", Config.PrepareTime)
                    : Loc.Get("StyDay" + day.DayOfWeek) + " " + Config.PrepareTime;
            }
            return "—";
        }

        /// <summary>
        /// The clock every schedule decision reads, through Tick and TickFinish.
        /// </summary>
        public static DateTime TurkishNow() => TurkeyTime.Now();

        // ---------------------------------------------------------------- towns

        public List<ArenaTown> LoadTowns(out string? error)
        {
            // Finds towns through the profile settings of the first configured character, or of
            // any character when none is configured. A failure is reported through error together
            // with an empty list.
            error = null;

            var entries = _entries().ToList();
            // Only the game directory and key from that one profile are used, so the first entry
            // decides where the towns come from.
            var entry = Characters().FirstOrDefault() ?? entries.FirstOrDefault();
            if (entry == null)
            {
                error = Loc.Get("BoiNoAccounts");
                return new List<ArenaTown>();
            }

            try
            {
                var settings = BotProfileStore.ReadProfileSettings(entry.Profile, entry.StorageKey);
                var towns = ArenaTowns.Load(settings.SilkroadDirectory, settings.Pk2Key);

                // An empty result is still returned, with a message that names the directory that
                // was searched.
                if (towns.Count == 0)
                    error = Loc.Format("BoiTownsNone", settings.SilkroadDirectory);

                return towns;
            }
            catch (Exception ex)
            {
                error = Loc.Format("BoiTownsFailed", ex.Message);
                return new List<ArenaTown>();
            }
        }

        /// <summary>
        /// Null clears all three fields and sets the region to 0; Start rejects an empty TownPoint.
        /// </summary>
        public void SetTown(ArenaTown? town)
        {
            Config.TownRegion = town?.Region ?? 0;
            Config.TownName = town?.Name ?? string.Empty;
            Config.TownPoint = town?.Point ?? string.Empty;
            Save();
        }
    }
}
