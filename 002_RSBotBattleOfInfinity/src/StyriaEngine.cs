/*
 * Runs a background step machine that takes a character to the chosen arena manager, puts on a job
 * suit that fits its job and gender, registers for the Styria match by packet and then idles,
 * while GetStatus reports a snapshot. Start cancels any running step and launches RunAsync with a
 * fresh token. Each step loop ends only on cancellation, and Stop or a finished FinishAsync clears
 * the token source. The step tasks and the packet hooks OnNotice and OnRegisterAnswer write shared
 * static state (state, message, scores, timer, answer) that GetStatus gathers. ManualJobSuit
 * changes the suit outside the steps and is guarded by an interlocked flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalviVik.Manager.Protocol;
using RSBot.Core;
using RSBot.Core.Client.ReferenceObjects;
using RSBot.Core.Components;
using RSBot.Core.Event;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;

namespace RSBot.BattleOfInfinity
{
    /// <summary>
    /// The Battle of Infinity in Styria: go to the arena manager of the town chosen in the manager,
    /// put on the job suit if there is one, register for the match and hold until it
    /// ends.
    /// </summary>
    internal static class StyriaEngine
    {
        /// <summary>The inventory equipment slot of the job suit.</summary>
        private const byte JobSuitSlot = 8;

        /// <summary>
        /// Upper bound on waiting for a worn suit to disappear after a take-off move has been sent,
        /// in both FinishAsync and PutOnJobSuitAsync.
        /// </summary>
        private static readonly TimeSpan SuitChangeWait = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Token source of the running step; null when no step runs. Start replaces it, Stop clears
        /// it, and FinishAsync clears it only while it still owns the finishing token.
        /// </summary>
        private static CancellationTokenSource _cts;
        private static readonly object _lock = new object();

        /// <summary>
        /// Current step name, empty when idle; Start compares it so that asking for the running
        /// step again does not restart it.
        /// </summary>
        private static string _step = string.Empty;
        private static string _meetArgument = string.Empty;
        /// <summary>
        /// Not a retry limit: RegisterAsync keeps trying forever and only uses this to decide which
        /// failures are logged as warnings.
        /// </summary>
        private static int _tries = 3;
        /// <summary>
        /// Seconds between registration attempts, kept in 5..600 by Start.
        /// </summary>
        private static int _interval = 30;
        /// <summary>
        /// Read only by FinishAsync; Start resets it to off unless "unequip=1"-style input gives
        /// "1".
        /// </summary>
        private static bool _unequip;
        /// <summary>
        /// Latched true by GetStatus once the character is seen inside; only the start of a
        /// "prepare" step sets it back to false.
        /// </summary>
        private static volatile bool _entered;
        /// <summary>
        /// Last region traced, so a region is written to the debug trace once per change.
        /// </summary>
        private static int _lastRegion;

        /// <summary>
        /// Name of the current phase; SetState clears _message whenever it changes, and
        /// OnRegisterAnswer only accepts answers while it is "Registering".
        /// </summary>
        private static string _state = "Idle";
        private static string _message = string.Empty;
        /// <summary>
        /// Hex text of the last registration answer, kept for the success message.
        /// </summary>
        private static string _answerText = string.Empty;
        /// <summary>
        /// Filled by OnRegisterAnswer on the packet thread and polled by TryRegisterAsync, hence
        /// volatile.
        /// </summary>
        private static volatile byte[] _answer;
        /// <summary>
        /// Debug trace buffer: Trace caps it at 300 lines, and each GetStatus call drains up to
        /// 100.
        /// </summary>
        private static readonly ConcurrentQueue<string> _debugLines = new ConcurrentQueue<string>();
        private static volatile bool _debug;

        /// <summary>
        /// 0 when no manual suit change runs, 1 while one does; swapped only with Interlocked.
        /// </summary>
        private static int _manualJobSuitRunning;

        /// <summary>
        /// Cached result of JobSuitState and its time, so the inventory is scanned at most once per
        /// 10 seconds.
        /// </summary>
        private static string _jobSuitState = string.Empty;
        private static DateTime _jobSuitCheckedAt = DateTime.MinValue;

        /// <summary>
        /// Both scores stay -1 until the first score or time notice arrives.
        /// </summary>
        private static volatile int _scoreHunter = -1;
        private static volatile int _scoreThief = -1;
        private static DateTime? _scoreAt;

        /// <summary>
        /// Match time left in ms as of _remainingAt; -1 means no match time is known.
        /// </summary>
        private static long _remainingMs = -1;
        private static DateTime _remainingAt = DateTime.MinValue;

        /// <summary>The regions (towns) of the Styria Battleground.</summary>
        public static readonly HashSet<ushort> Regions = new HashSet<ushort>
        {
            31985,
            31986,
            32241,
            32242,
        };

        /// <summary>
        /// True only while a token source exists and has not been cancelled; Stop and FinishAsync
        /// make it false by clearing the field.
        /// </summary>
        public static bool Active => _cts is { IsCancellationRequested: false };

        /// <summary>Enters the step ("prepare", "register", "hold" or "finish") in the background.</summary>
        public static string Start(string argument)
        {
            // Only the "step" key is required; the other keys change a setting only when present
            // and parseable, except unequip and debug, which fall back to off when absent.
            var args = AutomationHelpers.ParseArguments(argument);

            if (!args.TryGetValue("step", out var step) || step is not ("prepare" or "register" or "hold" or "finish"))
            {
                return "invalid_argument";
            }

            lock (_lock)
            {
                if (args.TryGetValue("meet", out var meet))
                {
                    _meetArgument = meet.Trim();
                }

                if (args.TryGetValue("tries", out var tries) && int.TryParse(tries, out var count))
                {
                    // For example tries=0 becomes 1 and tries=50 becomes 20; a value that does not
                    // parse leaves the previous setting.
                    _tries = Math.Clamp(count, 1, 20);
                }

                if (args.TryGetValue("interval", out var interval) && int.TryParse(interval, out var seconds))
                {
                    _interval = Math.Clamp(seconds, 5, 600);
                }

                _unequip = args.TryGetValue("unequip", out var unequip) && unequip == "1";
                _debug = args.TryGetValue("debug", out var debug) && debug == "1";

                // The settings above are already updated, and the running loop reads them on its
                // next pass, so a repeated call for the same step retunes it without restarting.
                if (Active && _step == step)
                {
                    return null;
                }

                // The old task ends at its next awaited delay with OperationCanceledException,
                // which RunAsync swallows.
                _cts?.Cancel();
                _step = step;
                _message = string.Empty;

                if (step == "prepare")
                {
                    // Only a new "prepare" forgets that the character was inside; later steps keep
                    // the latch.
                    _entered = false;
                }

                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                // Passing the token to Task.Run as well means a step cancelled before it starts
                // never runs.
                _ = Task.Run(() => RunAsync(step, token), token);
            }

            Log.Notify($"[Styria] step {step}");
            // Recorded only when debug is on.
            Trace($"[Styria] step {step} (meet {_meetArgument}, tries {_tries}, interval {_interval} s, unequip {_unequip})");
            return null;
        }

        /// <summary>Stops what the script does.</summary>
        public static string Stop(string argument)
        {
            // Cancelling and clearing under the lock keeps Start, FinishAsync and Stop from racing
            // over which token source is current.
            lock (_lock)
            {
                _cts?.Cancel();
                _cts = null;
                _step = string.Empty;
            }

            // Called outside the lock because SetState takes the lock itself.
            SetState("Idle");
            return null;
        }

        public static StyriaStatus GetStatus()
        {
            // Region 0 stands for "not in game" and suppresses the region trace below.
            var region = Game.Ready && Game.Player != null ? Game.Player.Position.Region.Id : (ushort)0;
            var inside = IsInside();

            if (inside)
            {
                _entered = true;
            }

            // Traces a region change only while a step runs.
            if (Active && region != 0 && region != _lastRegion)
            {
                _lastRegion = region;
                Trace($"[Styria] region {region}" + (inside ? " (Styria)" : string.Empty));
            }

            lock (_lock)
            {
                // Debug holds lines drained from the queue, so each trace line is reported once;
                // JobSuit may be up to 10 seconds old.
                return new StyriaStatus
                {
                    Active = Active,
                    Step = _step,
                    State = _state,
                    Inside = inside,
                    Entered = _entered,
                    Region = region,
                    JobSuit = JobSuitState(),
                    ScoreHunter = _scoreHunter,
                    ScoreThief = _scoreThief,
                    ScoreAt = _scoreAt,
                    RemainingSeconds = RemainingSeconds(),
                    Message = _message,
                    Debug = TakeDebugLines(),
                };
            }
        }

        /// <summary>
        /// Cancellation is the normal way out; any other exception sets the state to Failed with
        /// the exception text as message.
        /// </summary>
        private static async Task RunAsync(string step, CancellationToken token)
        {
            try
            {
                switch (step)
                {
                    case "prepare":
                        await PrepareAsync(token);
                        break;

                    case "register":
                        await RegisterAsync(token);
                        break;

                    case "hold":
                        // Set here because HoldAsync itself never changes the state.
                        SetState("Holding");
                        await HoldAsync(token);
                        break;

                    case "finish":
                        await FinishAsync(token);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                SetState("Failed");
                SetMessage(ex.Message);
                Log.Warn("[Styria] " + ex.Message);
            }
        }

        /// <summary>Gets to this character's arena manager and holds there, looking him up again if he is not in sight.</summary>
        private static async Task PrepareAsync(CancellationToken token)
        {
            // Each pass checks the whole situation again from the start, so any "continue" retries
            // from the top: in game, inside, town chosen, alive, no party, at the manager, on
            // foot, suit on.
            SetState("Preparing");

            while (!token.IsCancellationRequested)
            {
                // InGameAsync has already waited a second when it returns false, so this does not
                // spin.
                if (!await InGameAsync(token))
                {
                    continue;
                }

                // Called on every pass so the training bot cannot pull the character away while it
                // prepares.
                StopTraining();

                if (IsInside())
                {
                    SetState("Holding");
                    await HoldAsync(token);
                    return;
                }

                // A missing or unparseable town cannot be retried into success, so the step fails
                // and idles until stopped.
                if (!BoiTravel.TryParse(_meetArgument, out var place))
                {
                    SetState("Failed");
                    SetMessage("no Arena Manager town chosen in the manager");
                    await HoldAsync(token);
                    return;
                }

                if (IsDead())
                {
                    // ResurrectInTownAsync already waits 30 seconds before returning false.
                    if (!await ResurrectInTownAsync(token))
                    {
                        continue;
                    }
                }

                // Loops in steps of 2 seconds until the party is left; nothing below runs while in
                // a party.
                if (Game.Party.IsInParty)
                {
                    SetMessage("leaving the party");
                    Game.Party.Leave();
                    await Task.Delay(2000, token);
                    continue;
                }

                // The manager is looked up within ArriveRange; if he is not there the character
                // travels, and on a travel error the loop waits 30 seconds and tries again.
                if (BoiTravel.ChosenManager(place, BoiTravel.ArriveRange) == null)
                {
                    SetState("Travelling");

                    if (await BoiTravel.GoToArenaManagerAsync(place, SetMessage, token) is { } error)
                    {
                        SetMessage(error);
                        Log.Warn("[Styria] " + error);
                        await Task.Delay(30000, token);
                        continue;
                    }
                }

                if (!await DismountAsync(token))
                {
                    continue;
                }

                // Tri-state result: true means the fitting suit is worn, false means try again,
                // null means there is no suit to put on.
                var changed = await PutOnJobSuitAsync(token);

                // The state is already NoSuit and the message says why; the step idles without
                // registering.
                if (changed == null)
                {
                    await HoldAsync(token);
                    return;
                }

                if (changed == false)
                {
                    continue;
                }

                // Lets the suit change settle, then checks the manager is still within
                // ArriveRange; if not, the loop starts over and travels again.
                await Task.Delay(3000, token);

                if (BoiTravel.ChosenManager(place, BoiTravel.ArriveRange) == null)
                {
                    Log.Debug("[Styria] the Arena Manager is not in sight after the job suit; looking for it again");
                    continue;
                }

                SetState("Ready");
                SetMessage(string.Empty);
                Log.Notify("[Styria] ready at the Arena Manager with the job suit on");

                await HoldAsync(token);
                break;
            }
        }

        /// <summary>Gets in line for the match, trying again at the interval until the server takes the character in.</summary>
        private static async Task RegisterAsync(CancellationToken token)
        {
            // Counts failed attempts only for the messages and for the warning rhythm below.
            var attempt = 1;

            while (!token.IsCancellationRequested)
            {
                // Reset on each pass because TryRegisterAsync may switch to Travelling, and
                // OnRegisterAnswer ignores answers unless the state is Registering.
                SetState("Registering");

                if (!await InGameAsync(token))
                {
                    continue;
                }

                StopTraining();

                if (IsInside())
                {
                    SetState("Registered");
                    await HoldAsync(token);
                    return;
                }

                // A null result means registered; any string is the reason for failure.
                if (await TryRegisterAsync(token) is not { } fail)
                {
                    SetState("Registered");
                    SetMessage("registered (answer " + _answerText + ")");
                    Log.Notify("[Styria] registered (answer " + _answerText + ")");
                    await HoldAsync(token);
                    return;
                }

                SetMessage($"registration {attempt} failed: {fail}; again in {_interval} s");

                // Every _tries-th failure is a warning and the rest are debug lines: with _tries
                // 3, attempts 3, 6 and 9 warn.
                if (attempt % Math.Max(1, _tries) == 0)
                {
                    Log.Warn($"[Styria] registration {attempt} failed: {fail}; tried again every {_interval} s");
                }
                else
                {
                    Log.Debug($"[Styria] registration {attempt} failed: {fail}");
                }

                // Cancellation during this wait ends the step through RunAsync.
                await Task.Delay(TimeSpan.FromSeconds(_interval), token);
                attempt++;
            }
        }

        /// <summary>0x74D3 01 05 04 is the Styria registration: an answer with 04 in its second byte means it is not yet time.</summary>
        private static async Task<string> TryRegisterAsync(CancellationToken token)
        {
            // Returns null when registered or a text saying why not; RegisterAsync retries on any
            // text.
            if (!BoiTravel.TryParse(_meetArgument, out var place))
            {
                return "no Arena Manager town chosen in the manager";
            }

            // Looks for the manager within 30, then travels once and looks again before giving up
            // this attempt.
            var manager = BoiTravel.ChosenManager(place, 30);

            if (manager == null)
            {
                SetState("Travelling");

                if (await BoiTravel.GoToArenaManagerAsync(place, SetMessage, token) is { } error)
                {
                    return error;
                }

                // Set back before the packets go out, since only in this state does
                // OnRegisterAnswer store the answer.
                SetState("Registering");
                manager = BoiTravel.ChosenManager(place, 30);

                if (manager == null)
                {
                    return "the Arena Manager is not near";
                }
            }

            if (!await DismountAsync(token))
            {
                return "could not get off the ride";
            }

            // Three packets in fixed order with 4-second gaps: select the manager by its unique
            // id, ask for the option, then register.
            var select = new Packet(0x7045);
            select.WriteUInt(manager.UniqueId);
            PacketManager.SendPacket(select, PacketDestination.Server);
            Trace($"[Styria] 0x7045 select the Arena Manager {manager.UniqueId} ({manager.DistanceToPlayer:0.0} m)");

            await Task.Delay(4000, token);

            var request = new Packet(0x704B);
            request.WriteUInt(manager.UniqueId);
            PacketManager.SendPacket(request, PacketDestination.Server);
            Trace("[Styria] 0x704B the Styria option");

            await Task.Delay(4000, token);

            // Cleared before sending so that a stale answer from an earlier attempt cannot be
            // taken for this one.
            _answer = null;

            var registration = new Packet(0x74D3);
            registration.WriteByte(1);
            registration.WriteByte(5);
            registration.WriteByte(4);
            PacketManager.SendPacket(registration, PacketDestination.Server);
            Trace("[Styria] 0x74D3 01 05 04 registration");

            // Polls every 250 ms for up to 8 seconds for the answer stored by OnRegisterAnswer.
            var until = DateTime.UtcNow.AddSeconds(8);

            while (_answer == null && DateTime.UtcNow < until)
            {
                await Task.Delay(250, token);
            }

            if (_answer is not { } answer)
            {
                return "no answer of the game";
            }

            // For example the bytes FF 04 become the text "FF 04".
            _answerText = BitConverter.ToString(answer).Replace("-", " ");

            // A one-byte answer gives -1, which falls to the default branch and counts as
            // registered.
            var code = answer.Length > 1 ? answer[1] : -1;

            // Codes 0 and 2 count as registered, 4 is a refusal that RegisterAsync retries, and
            // any other code is accepted with a warning.
            switch (code)
            {
                case 0:
                case 2:
                    break;
                case 4:
                    return "refused: not the registration time (FF 04)";
                default:
                    Log.Warn("[Styria] the registration got an unknown answer (" + _answerText + "): taken as registered, not tried again");
                    break;
            }

            return null;
        }

        /// <summary>Ends the match step: if Unequip is on, takes the job suit off, trying for up to three minutes.</summary>
        private static async Task FinishAsync(CancellationToken token)
        {
            // Without Unequip the step only passes through Finishing to Finished.
            SetState("Finishing");

            if (_unequip)
            {
                // Every try falls inside one 3-minute deadline, after which the suit stays on with
                // a warning.
                var giveUpAt = DateTime.UtcNow + TimeSpan.FromMinutes(3);

                while (DateTime.UtcNow < giveUpAt && !token.IsCancellationRequested)
                {
                    if (!await InGameAsync(token))
                    {
                        continue;
                    }

                    StopTraining();

                    // True as soon as no job suit is worn.
                    if (TakeOffJobSuitDone(out var wait))
                    {
                        break;
                    }

                    // A precondition was not met yet (not in town, in a party, mounted, no free
                    // slot); TakeOffJobSuitDone has dealt with it or reported it, so this retries
                    // after 2 seconds.
                    if (!wait)
                    {
                        await Task.Delay(2000, token);
                        continue;
                    }

                    // The move was sent; polls each second for up to 45 seconds for the suit to
                    // disappear.
                    var change = DateTime.UtcNow + SuitChangeWait;

                    while (DateTime.UtcNow < change && !token.IsCancellationRequested)
                    {
                        await Task.Delay(1000, token);

                        if (Game.Ready && Game.Player != null && WornJobSuit() == null)
                        {
                            break;
                        }
                    }

                    // If the suit is still worn, the outer loop sends the move again until the
                    // deadline.
                    if (Game.Ready && WornJobSuit() == null)
                    {
                        Log.Notify("[Styria] the job suit is off");
                        break;
                    }
                }

                if (WornJobSuit() != null)
                {
                    Log.Warn("[Styria] the job suit could not be taken off");
                }
            }

            SetState("Finished");

            // Clears the token source only if it still belongs to this run, so a step started
            // meanwhile by Start is not erased.
            lock (_lock)
            {
                if (_cts?.Token == token)
                {
                    _cts = null;
                    _step = string.Empty;
                }
            }
        }

        /// <summary>
        /// Keeps the character idle by stopping training every 2 seconds; it ends only when the
        /// token is cancelled.
        /// </summary>
        private static async Task HoldAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                if (Game.Ready && Game.Player != null)
                {
                    StopTraining();
                }

                await Task.Delay(2000, token);
            }
        }

        /// <summary>
        /// Reports NoJob, Worn, Inventory, Unfit or None, checked in that order; slots below 13
        /// count as worn, 13 and above as inventory. For example a Hunter character carrying only a
        /// thief suit gives Unfit.
        /// </summary>
        private static string JobSuitState()
        {
            // Out of game the cache is reset, so the first call back in game scans at once.
            if (!Game.Ready || Game.Player?.Inventory == null)
            {
                _jobSuitCheckedAt = DateTime.MinValue;
                return _jobSuitState = string.Empty;
            }

            if (DateTime.UtcNow - _jobSuitCheckedAt < TimeSpan.FromSeconds(10))
            {
                return _jobSuitState;
            }

            _jobSuitCheckedAt = DateTime.UtcNow;

            try
            {
                var job = Game.Player.JobInformation?.Type ?? JobType.None;

                var suits = Game.Player.Inventory
                    .GetItems(i => i?.Record != null && i.Record.IsJobOutfit && i.Record.TypeID4 is not (4 or 5))
                    .ToArray();

                var state =
                    job == JobType.None ? "NoJob" :
                    suits.Any(i => i.Slot < 13 && Fits(i.Record, job)) ? "Worn" :
                    suits.Any(i => i.Slot >= 13 && Fits(i.Record, job)) ? "Inventory" :
                    suits.Length > 0 ? "Unfit" :
                    "None";

                // Logs the details only when the state changes, not on every scan.
                if (state != _jobSuitState)
                {
                    Log.Debug($"[Styria] Job Suit: {state} (job {Game.Player.JobInformation?.Type} = {(int)job}, {Game.Player.JobInformation?.Name}, gender {(int)Game.Player.Gender}; " +
                        $"suits: {(suits.Length == 0 ? "-" : string.Join(", ", suits.Select(i => $"{i.Record.CodeName} slot {i.Slot} type {i.Record.TypeID4} gender {i.Record.ReqGender}")))})");
                }

                _jobSuitState = state;
            }
            catch (Exception)
            {
            }

            return _jobSuitState;
        }

        /// <summary>
        /// First equipped job outfit, with the same TypeID4 4 and 5 exclusion as JobSuitState; null
        /// when there is no player or inventory.
        /// </summary>
        private static InventoryItem WornJobSuit()
        {
            return Game.Player?.Inventory?
                .GetEquippedPartItems()
                .FirstOrDefault(i => i.Record != null && i.Record.IsJobOutfit && i.Record.TypeID4 is not (4 or 5));
        }

        /// <summary>Puts on the job suit of the character's job: true once it is worn, false to try again, null when there is none to put on.</summary>
        private static async Task<bool?> PutOnJobSuitAsync(CancellationToken token)
        {
            var job = Game.Player.JobInformation?.Type ?? JobType.None;
            var worn = WornJobSuit();

            // A worn suit that already fits ends the work at once.
            if (worn != null && Fits(worn.Record, job))
            {
                return true;
            }

            if (job == JobType.None)
            {
                SetState("NoSuit");
                SetMessage("the character has no job (Thief / Hunter)");
                Log.Warn("[Styria] the character has no job (Thief / Hunter): not registered");
                return null;
            }

            // Only fitting suits in slots 13 and above are candidates to put on.
            var suit = Game.Player.Inventory.GetItem(i => i?.Record != null && i.Slot >= 13 && i.Record.IsJobOutfit && Fits(i.Record, job));

            if (suit == null)
            {
                // Lists the job outfits that are there so the warning shows why none fits.
                var suits = Game.Player.Inventory.GetNormalPartItems()
                    .Where(i => i.Record != null && i.Record.IsJobOutfit)
                    .Select(i => $"{i.Record.GetRealName()} (type {i.Record.TypeID4}, gender {i.Record.ReqGender})")
                    .ToList();

                var message = $"no {job} job suit for a {(Game.Player.Gender == ObjectGender.Female ? "female" : "male")} character in the inventory" +
                    (suits.Count > 0 ? " (there: " + string.Join(", ", suits) + ")" : string.Empty);

                SetState("NoSuit");
                SetMessage(message);
                Log.Warn("[Styria] " + message + ": not registered");
                return null;
            }

            // A wrong suit is worn: it is taken off first and false is returned, so PrepareAsync's
            // next pass puts on the right one.
            if (worn != null)
            {
                if (TakeOffJobSuitDone(out var wait) || !wait)
                {
                    await Task.Delay(2000, token);
                    return false;
                }

                var change = DateTime.UtcNow + SuitChangeWait;

                // Waits up to 45 seconds for the removal; cancellation still ends the wait through
                // Task.Delay.
                while (DateTime.UtcNow < change && WornJobSuit() != null)
                {
                    await Task.Delay(1000, token);
                }

                return false;
            }

            SetState("JobSuit");
            SetMessage("putting on the job suit [" + suit.Record.GetRealName() + "]");
            Log.Notify("[Styria] putting on the job suit [" + suit.Record.GetRealName() + "]");

            // Moves the suit from its inventory slot to JobSuitSlot.
            MoveItem(suit.Slot, JobSuitSlot);

            // Checks every 2 seconds for up to 60 seconds and waits 2 more seconds once the
            // fitting suit shows as worn.
            var until = DateTime.UtcNow.AddSeconds(60);

            while (DateTime.UtcNow < until)
            {
                await Task.Delay(2000, token);

                if (Game.Ready && Game.Player != null)
                {
                    var now = WornJobSuit();

                    if (now != null && Fits(now.Record, job))
                    {
                        await Task.Delay(2000, token);
                        return true;
                    }
                }
            }

            SetMessage("the job suit did not go on: trying again");
            return false;
        }

        /// <summary>Whether a job suit is of this character's job and for his gender.</summary>
        private static bool Fits(RefObjItem record, JobType job)
        {
            // ReqGender 2 fits either gender; any other value must equal the player's gender as a
            // number, so a player must be loaded.
            return SameJob(JobOfSuit(record.TypeID4), job) &&
                (record.ReqGender == 2 || record.ReqGender == (int)Game.Player.Gender);
        }

        /// <summary>Whether two jobs are the same for the job suit: the trader and the hunter wear the same suit.</summary>
        private static bool SameJob(JobType suit, JobType job)
        {
            // For example a Trader suit fits a Hunter character and a Hunter suit fits a Trader,
            // but a Thief suit fits only a Thief.
            return suit == job || ((suit == JobType.Trader || suit == JobType.Hunter) && (job == JobType.Trader || job == JobType.Hunter));
        }

        private static JobType JobOfSuit(byte typeId4)
        {
            // Maps the suit's TypeID4 to a job; codes not listed give JobType.None.
            switch (typeId4)
            {
                case 2: return JobType.Thief;
                case 3:
                case 7: return JobType.Hunter;
                case 1:
                case 6: return JobType.Trader;
                default: return JobType.None;
            }
        }

        /// <summary>Takes the worn job suit off into a free inventory slot; true once no job suit is worn. waitForIt is set when the move was sent.</summary>
        private static bool TakeOffJobSuitDone(out bool waitForIt)
        {
            // Each call takes at most one corrective action and returns false, and the caller
            // keeps calling: town, then party, then mount, then free slot, then the move.
            waitForIt = false;
            var worn = WornJobSuit();

            if (worn == null)
            {
                return true;
            }

            if (!BoiTravel.IsInTown())
            {
                SetMessage("the job suit comes off in a town");
                return false;
            }

            if (Game.Party.IsInParty)
            {
                Game.Party.Leave();
                return false;
            }

            if (Game.Player.HasActiveVehicle)
            {
                Game.Player.Vehicle?.Dismount();
                return false;
            }

            var free = Game.Player.Inventory.GetFreeSlot();

            // The code treats 0 from GetFreeSlot as "no free slot".
            if (free == 0)
            {
                SetMessage("no free inventory slot to take off the job suit");
                return false;
            }

            SetMessage("taking off the job suit [" + worn.Record.GetRealName() + "]");
            MoveItem(worn.Slot, free);
            // Only here is waitForIt true, telling the caller a move is on its way and worth
            // waiting for.
            waitForIt = true;
            return false;
        }

        private static void MoveItem(byte from, byte to)
        {
            // The move goes through AutomationHelpers, and the trace line is written only with
            // debug on.
            AutomationHelpers.MoveEquipment(from, to);
            Trace($"[Styria] 0x7034 move {from} -> {to}");
        }

        /// <summary>Puts the character's job suit on or takes it off in a town, in the background; returns an error key, or null when the change was started.</summary>
        public static string ManualJobSuit(bool on)
        {
            // All checks run synchronously so the caller gets an error key at once; the background
            // task repeats the party, mount and town checks just before moving.
            if (!Game.Ready || Game.Player?.Inventory == null)
            {
                return "not_in_game";
            }

            if (!BoiTravel.IsInTown())
            {
                return "not_in_town";
            }

            var worn = WornJobSuit();
            InventoryItem suit = null;

            if (on)
            {
                var job = Game.Player.JobInformation?.Type ?? JobType.None;

                if (job == JobType.None)
                {
                    return "no_job";
                }

                if (worn != null)
                {
                    return "job_suit_worn";
                }

                suit = Game.Player.Inventory.GetItem(i => i?.Record != null && i.Slot >= 13 && i.Record.IsJobOutfit && Fits(i.Record, job));

                if (suit == null)
                {
                    return "no_job_suit";
                }
            }
            else
            {
                if (worn == null)
                {
                    return "no_job_suit_worn";
                }

                if (Game.Player.Inventory.GetFreeSlot() == 0)
                {
                    return "no_free_slot";
                }
            }

            // Exchange returns the previous value, so a second request while one runs is refused;
            // the finally below puts the flag back to 0 even after an exception.
            if (Interlocked.Exchange(ref _manualJobSuitRunning, 1) == 1)
            {
                return "job_suit_changing";
            }

            // Name and slot are captured now because the task runs later and the item list may
            // change.
            var name = (on ? suit : worn).Record.GetRealName();
            var from = (on ? suit : worn).Slot;

            // Not tied to any step token, so Stop does not cancel a manual change.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ManualJobSuitAsync(on, from, name);
                }
                catch (Exception ex)
                {
                    Log.Warn("[Job] The job suit could not be changed: " + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref _manualJobSuitRunning, 0);
                }
            });

            return null;
        }

        /// <summary>
        /// Leaves the party, waiting up to 10 seconds in 500 ms steps, dismounts with a 1.5-second
        /// pause and checks the town again before sending one move; it does not confirm that the
        /// suit changed.
        /// </summary>
        private static async Task ManualJobSuitAsync(bool on, byte slot, string name)
        {
            if (Game.Party.IsInParty)
            {
                Log.Notify("[Job] Leaving the party to change the job suit...");
                Game.Party.Leave();

                var until = DateTime.UtcNow.AddSeconds(10);

                while (Game.Party.IsInParty && DateTime.UtcNow < until)
                {
                    await Task.Delay(500);
                }

                if (Game.Party.IsInParty)
                {
                    Log.Warn("[Job] The party could not be left; the job suit was not changed.");
                    return;
                }
            }

            if (Game.Player.HasActiveVehicle)
            {
                Game.Player.Vehicle?.Dismount();
                await Task.Delay(1500);
            }

            if (!BoiTravel.IsInTown())
            {
                Log.Warn("[Job] The character is not in a town any more; the job suit was not changed.");
                return;
            }

            if (on)
            {
                Log.Notify("[Job] Putting on the job suit [" + name + "]...");
                MoveItem(slot, JobSuitSlot);
            }
            else
            {
                // The free slot is read again because the inventory may have changed since
                // ManualJobSuit checked it.
                var free = Game.Player.Inventory.GetFreeSlot();

                if (free == 0)
                {
                    Log.Warn("[Job] No free inventory slot to take off the job suit.");
                    return;
                }

                Log.Notify("[Job] Taking off the job suit [" + name + "]...");
                MoveItem(slot, free);
            }
        }

        /// <summary>Seconds left of the current match, counted from the last time notice; minus 1 when no match is known.</summary>
        private static int RemainingSeconds()
        {
            // For example 90000 ms recorded 30.5 seconds ago leaves 59500 ms, which rounds up to
            // 60; once the time has passed it reports 0.
            if (_remainingMs < 0)
            {
                return -1;
            }

            var left = _remainingMs - (long)(DateTime.UtcNow - _remainingAt).TotalMilliseconds;
            return left > 0 ? (int)Math.Ceiling(left / 1000.0) : 0;
        }

        /// <summary>
        /// Two notice forms: a first byte of 0x08 carries the match time at offset 1 and resets
        /// both scores; a first byte of 0xFF with at least 10 bytes carries a subtype in byte 1 and
        /// two 32-bit values at offsets 2 and 6.
        /// </summary>
        internal static void OnNotice(byte[] data)
        {
            if (data.Length >= 5 && data[0] == 0x08)
            {
                // the time of the match in ms; the scores start again
                _remainingMs = BitConverter.ToUInt32(data, 1);
                _remainingAt = DateTime.UtcNow;

                _scoreHunter = 0;
                _scoreThief = 0;
                _scoreAt = DateTime.UtcNow;
                return;
            }

            if (data.Length < 10 || data[0] != 0xFF)
            {
                return;
            }

            switch (data[1])
            {
                case 0x41:
                    // DWORD Hunter, DWORD Thief: the scores of the two sides
                    _scoreHunter = (int)BitConverter.ToUInt32(data, 2);
                    _scoreThief = (int)BitConverter.ToUInt32(data, 6);
                    _scoreAt = DateTime.UtcNow;
                    break;

                case 0xF0:
                    // DWORD Time, DWORD Timer: the time left is their difference
                    var time = BitConverter.ToUInt32(data, 2);
                    var timer = BitConverter.ToUInt32(data, 6);
                    // For example Time 600000 and Timer 120000 leave 480000 ms; a Timer above Time
                    // gives 0 instead of a negative value.
                    _remainingMs = Math.Max(0, (long)time - timer);
                    _remainingAt = DateTime.UtcNow;
                    break;
            }
        }

        /// <summary>
        /// Answers are kept only while registering; the last one stored wins, and TryRegisterAsync
        /// picks it up by polling.
        /// </summary>
        internal static void OnRegisterAnswer(byte[] answer)
        {
            if (_state != "Registering")
            {
                return;
            }

            Trace("[Styria] 0x34D2 answer " + BitConverter.ToString(answer));
            _answer = answer;
        }

        public static bool IsInside()
        {
            var player = Game.Player;
            // Inside means in game, connected to the agent server and standing in one of the
            // listed regions.
            return player != null && Game.Ready && Kernel.Proxy.IsConnectedToAgentserver && Regions.Contains(player.Position.Region.Id);
        }

        private static bool IsDead()
        {
            return Game.Player?.State?.LifeState == LifeState.Dead;
        }

        private static async Task<bool> InGameAsync(CancellationToken token)
        {
            // Returns false only after waiting a second, which keeps the step loops that
            // "continue" on it from spinning.
            if (Game.Ready && Game.Player != null && Kernel.Proxy.IsConnectedToAgentserver)
            {
                return true;
            }

            await Task.Delay(1000, token);
            return false;
        }

        private static void StopTraining()
        {
            // Stops the training bot only if it is running, so calling this every pass is
            // harmless.
            if (Kernel.Bot?.Running ?? false)
            {
                Kernel.Bot.Stop();
                Trace("[Styria] training stopped");
            }
        }

        /// <summary>Gets off the ride.</summary>
        private static Task<bool> DismountAsync(CancellationToken token)
        {
            // Returns the helper's result; the callback sets the message shown while getting off.
            return AutomationHelpers.DismountAsync(token, () => SetMessage("getting off the ride"));
        }

        /// <summary>Resurrects in town at once when the character dies on the way to the arena manager.</summary>
        internal static void OnPlayerDied()
        {
            // Reads the token source once into a local so a concurrent Stop setting the field to
            // null cannot change it between the checks.
            var cts = _cts;

            // Acts only while a step runs, the state is Travelling and the character is outside
            // the battleground.
            if (cts == null || cts.IsCancellationRequested || _state != "Travelling" || IsInside())
            {
                return;
            }

            Log.Warn("[Styria] died on the way to the Arena Manager: resurrecting in town at once");

            // The resurrection is fire-and-forget but bound to this step's token, so stopping the
            // step cancels it.
            var token = cts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1500, token);
                    await AutomationHelpers.ResurrectInTownAsync(token, 3, null);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Log.Debug("[Styria] resurrection in town failed: " + ex.Message);
                }
            });
        }

        private static async Task<bool> ResurrectInTownAsync(CancellationToken token)
        {
            // On failure waits 30 seconds before returning false, so PrepareAsync does not retry
            // the resurrection rapidly.
            SetMessage("dead: resurrecting in town");

            if (await AutomationHelpers.ResurrectInTownAsync(token, 3, null))
            {
                return true;
            }

            await Task.Delay(30000, token);
            return false;
        }

        private static void SetState(string state)
        {
            lock (_lock)
            {
                // Setting the same state again is a no-op and keeps the current message; a new
                // state clears it.
                if (_state == state)
                {
                    return;
                }

                _state = state;
                _message = string.Empty;
            }

            Trace("[Styria] state " + state);
        }

        private static void SetMessage(string message)
        {
            lock (_lock)
            {
                // A repeated message is neither stored again nor logged again; an empty message
                // clears the text without logging.
                if (_message == message)
                {
                    return;
                }

                _message = message;
            }

            if (!string.IsNullOrEmpty(message))
            {
                Log.Debug("[Styria] " + message);
                Trace("[Styria] " + message);
            }
        }

        private static void Trace(string text)
        {
            // Nothing is recorded unless the last Start asked for debug.
            if (!_debug || string.IsNullOrEmpty(text))
            {
                return;
            }

            _debugLines.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);

            // Drops the oldest lines until at most 300 remain.
            while (_debugLines.Count > 300 && _debugLines.TryDequeue(out _))
            {
            }
        }

        /// <summary>
        /// Returns null when there is nothing new, and at most 100 lines per call; the rest wait
        /// for the next GetStatus.
        /// </summary>
        private static string[] TakeDebugLines()
        {
            if (_debugLines.IsEmpty)
            {
                return null;
            }

            var lines = new List<string>();

            while (lines.Count < 100 && _debugLines.TryDequeue(out var line))
            {
                lines.Add(line);
            }

            return lines.ToArray();
        }
    }
}
