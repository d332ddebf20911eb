/*
 * Runs the Battle of Infinity from manager commands. Start reads a keyed argument string (mode,
 * run count, leader and members, morph, meet town, size, gap, debug) and starts RunAsync on a
 * background task owned by a CancellationTokenSource. Each pass of RunAsync is one tick. Inside
 * the battle regions it plays the battle: wait for the party, start the battle, morph, fight,
 * pick. Outside, it travels to the chosen Arena Manager, takes off a job suit, forms the party and
 * sends an entry request. Game events arrive on other threads and mostly set volatile flags or
 * fields that the loop polls. State, message and entries are read under _lock. End and Stop cancel
 * the token, turn off fast reconnect, schedule the job suit restore and fire OnBoiFinished.
 */
using CalviVik.Manager.Protocol;
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Event;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Party;
using RSBot.Core.Objects.Skill;
using RSBot.Core.Objects.Spawn;

namespace RSBot.BattleOfInfinity;

/// <summary>Manager control and client events of the Battle of Infinity.</summary>
internal static class BoiEngine
{

    /// <summary>Debug line handed to the manager with the status while the debug log is on.</summary>
    internal static void Trace(string? text)
   {
       // Only queues while debug is on. Each line is stamped with local time, and the queue is
       // trimmed from the front to DebugKeep, so a burst of 350 lines leaves the newest 300.
       if (!_debug || string.IsNullOrEmpty(text)) return;
       _debugLines.Enqueue($"{DateTime.Now:HH:mm:ss.fff} {text}");
       while (_debugLines.Count > DebugKeep) _debugLines.TryDequeue(out _);
   }
   /// <summary>
   /// Hands over at most DebugPerStatus lines per call, so a backlog of 250 needs three status
   /// polls (100, 100, 50). Returns null rather than an empty array when nothing is queued.
   /// </summary>
   private static string[]? TakeDebugLines()
   {
       if (_debugLines.IsEmpty) return null;
       var lines = new List<string>();
       while (lines.Count < DebugPerStatus && _debugLines.TryDequeue(out var line)) lines.Add(line);
       return lines.ToArray();
   }
   /// <summary>
   /// The three log helpers write to the bot log and mirror the same text into the debug queue;
   /// warnings get a WARN prefix there.
   /// </summary>
   private static void LogDebug(string text)
   {
       Log.Debug(text);
       Trace(text);
   }
   private static void LogNotify(string text)
   {
       Log.Notify(text);
       Trace(text);
   }
   private static void LogWarn(string text)
   {
       Log.Warn(text);
       Trace("WARN " + text);
   }

    /// <summary>Wait between one run and the next, set by the manager (gap).</summary>
    private static TimeSpan BetweenRuns = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Volatile because Trace reads it from event threads while Start changes it under the lock.
    /// </summary>
    private static volatile bool _debug;
    /// <summary>
    /// UTC time before which RunAsync sends no new entry. MinValue lets the first run start at
    /// once; after each battle it is set to the exit time plus BetweenRuns.
    /// </summary>
    private static DateTime _nextRunAt = DateTime.MinValue;
    /// <summary>
    /// Cap on the entry history; CountEntry drops the oldest entry past it.
    /// </summary>
    private const int MaxEntries = 20;
    /// <summary>
    /// Concurrent queue because Trace is called from the loop task, event handlers and the status
    /// reader at the same time.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> _debugLines = new();
    private const int DebugKeep = 300;
    private const int DebugPerStatus = 100;

    /// <summary>
    /// Owner of the running loop. Null means no run; Active and GetStatus also treat a cancelled
    /// source as stopped.
    /// </summary>
    private static CancellationTokenSource? _cts;
    private static bool _party;
    /// <summary>
    /// Runs still to enter. CountEntry lowers it on each counted entry, never below 0; at 0 the
    /// loop finishes once outside.
    /// </summary>
    private static int _remaining;
    /// <summary>
    /// Set by Stop while inside the battle, so the loop ends after the current battle instead of
    /// cutting it short.
    /// </summary>
    private static bool _stopAfterRun;
    private static bool _highest;
    /// <summary>
    /// Party size chosen in the panel; 0 means every configured member is needed.
    /// </summary>
    private static int _size;
    /// <summary>
    /// Mode queued by Start while a battle of the other mode is running; applied by RunAsync once
    /// the character is outside again.
    /// </summary>
    private static bool? _nextParty;
    /// <summary>
    /// Entry requests sent since the last successful entry; shown in the message and reset on
    /// entering.
    /// </summary>
    private static int _entryAttempts;
    /// <summary>
    /// Battle stage reported through OnStage; 0 means the battle has not started, which members
    /// wait on in StartBattleAsync.
    /// </summary>
    private static int _stage;
    private static bool _inside;
    private static bool _exhausted;

    /// <summary>
    /// Pause at the end of each unsuccessful pass of RegisterAsync before the loop tries again.
    /// </summary>
    private static readonly TimeSpan RegisterInterval = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Minimum spacing between two invites to the same name, and the pause while the party holds
    /// wrong members or is still short.
    /// </summary>
    private static readonly TimeSpan InviteInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Longest time a party character waits inside for the others to come into sight before
    /// starting anyway.
    /// </summary>
    private static readonly TimeSpan PartyWaitInside = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Subscribes the handlers and must run before Start, or deaths, morph losses, invites and
    /// disconnects never reach the engine.
    /// </summary>
    public static void Initialize()
    {
        EventManager.SubscribeEvent("OnPlayerDied", (Action)OnPlayerDied);
        EventManager.SubscribeEvent("OnPlayerDied", (Action)StyriaEngine.OnPlayerDied);
        EventManager.SubscribeEvent("OnRemoveBuff", new Action<SkillInfo>(OnRemoveBuff));
        EventManager.SubscribeEvent("OnPartyRequest", (Action)OnPartyRequest);
        EventManager.SubscribeEvent("OnAgentServerDisconnected", (Action)OnDisconnected);
        EventManager.SubscribeEvent("OnEnterGame", () =>
        {
            // The job suit restore after entering the game is delayed 15 s; RestoreJobSuitLater
            // itself also waits for a ready game in town.
            _ = Task.Delay(15_000).ContinueWith(_ => RestoreJobSuitLater());
        });
        // The callback reports true while this engine holds a source or StyriaEngine.Active is
        // set.
        Party.InvitesHandledElsewhere = () => _cts != null || StyriaEngine.Active;
    }

    /// <summary>
    /// Returns null on success and "invalid_argument" when mode is missing or not solo/party.
    /// Defaults: 2 runs, size 0, gap 30 s. A negative remaining becomes 0, so the loop finishes on
    /// its first tick outside.
    /// </summary>
    public static string? Start(string? argument)
    {
        var args = AutomationHelpers.ParseArguments(argument);
        if (!args.TryGetValue("mode", out var mode) || (mode != "solo" && mode != "party"))
            return "invalid_argument";
        var count = 2;
        if (args.TryGetValue("remaining", out var remainingValue) && int.TryParse(remainingValue, out var parsed)) count = parsed;
        lock (_lock)
        {
            var party = mode == "party";
            var running = _cts != null && !_cts.IsCancellationRequested;
            // Leader and members are replaced on every call, including when the same mode is
            // already running, so a repeated Start updates the roster in place.
            _leader = args.TryGetValue("leader", out var leader) ? leader.Trim() : string.Empty;
            _members = args.TryGetValue("members", out var members)
                ? members.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : Array.Empty<string>();
            // Any morph value other than "B" selects "A".
            _morph = args.TryGetValue("morph", out var morph) && morph == "B" ? "B" : "A";
            _meetArgument = args.TryGetValue("meet", out var meet) ? meet.Trim() : string.Empty;
            _remaining = Math.Max(0, count);
            _stopAfterRun = false;
            _highest = args.TryGetValue("highest", out var highestValue) && highestValue == "1";
            _size = args.TryGetValue("size", out var sizeValue) && int.TryParse(sizeValue, out var size) ? size : 0;
            // A gap outside 5..600 is clamped: gap=2 gives 5 s, gap=900 gives 600 s. A missing or
            // unparsable gap gives 30 s.
            BetweenRuns = TimeSpan.FromSeconds(args.TryGetValue("gap", out var gapValue) && int.TryParse(gapValue, out var gap)
                ? Math.Clamp(gap, 5, 600) : 30);
            var debug = args.TryGetValue("debug", out var debugValue) && debugValue == "1";
            // Turning debug off also empties the queued lines, so the next status carries none of
            // the old ones.
            if (debug != _debug)
            {
                _debug = debug;
                if (!debug)
                    _debugLines.Clear();
                else Trace($"[BOI] debug log on: {mode}, {count} run(s), leader {(_leader.Length > 0 ? _leader : "-")}, members {_members.Length}");
            }

            ClientlessManager.FastReconnect = true;
            // The same mode is already running: only the settings above change, and any queued
            // switch to the other mode is dropped.
            if (running && _party == party)
            {
                _nextParty = null;
                return null;
            }
            // started from the manager while a battle of another mode is running:
            // the current battle is not cut short, the other mode starts after it
            if (running && _inside)
            {
                // The mode is only queued; RunAsync applies it after the battle, keeping the
                // remaining count set above.
                _nextParty = party;
                LogNotify($"[BOI] {mode} job taken, it starts after the run in progress");
                return null;
            }
            // Otherwise any old loop is cancelled (it ends at its next await) and a new loop
            // starts with the status fields cleared.
            _cts?.Cancel();
            _nextParty = null;
            _party = party;
            _exhausted = false;
            _message = string.Empty;
            _meet = string.Empty;
            _unanswered = 0;
            _cts = new();
            var token = _cts.Token;
            // Passing the token to Task.Run skips the start if the source is cancelled first.
            _ = Task.Run(() => RunAsync(token), token);
        }
        LogNotify($"[BOI] {mode} started, {count} run(s) to go");
        return null;
    }

    /// <summary>
    /// "now", or being outside the battle, ends the run at once with the same steps as End plus the
    /// Idle state. Inside without "now" only sets _stopAfterRun. Returns null in every case, also
    /// when nothing runs.
    /// </summary>
    public static string? Stop(string? argument)
    {
        lock (_lock)
        {
            if (_cts == null) return null;
            if (argument == "now" || !_inside)
            {
                _cts.Cancel();
                _cts = null;
                ClientlessManager.FastReconnect = false;
                SetState("Idle");
                RestoreJobSuitLater();
                EventManager.FireEvent("OnBoiFinished");
            }
            else
                _stopAfterRun = true;
        }
        return null;
    }

    public static bool Active
    {
        get
        {
            // Reads the source once into a local, so an End setting the field to null cannot fall
            // between the null check and the cancel check.
            var cts = _cts;
            return cts != null && !cts.IsCancellationRequested;
        }
    }

    /// <summary>
    /// Snapshot taken under the lock. NextRunIn rounds up (12.2 s left shows 13) and never goes
    /// below 0. Reading the status also consumes debug lines.
    /// </summary>
    public static BoiStatus GetStatus()
    {
        lock (_lock)
        {
            return new BoiStatus
            {
                Active = _cts != null && !_cts.IsCancellationRequested,
                Mode = _party ? "party" : "solo", State = _state, Inside = _inside, Stage = _stage,
                Entries = _entries.ToArray(), Exhausted = _exhausted, Message = _message, Meet = _meet,
                NextRunIn = Math.Max(0, (int)Math.Ceiling((_nextRunAt - DateTime.UtcNow).TotalSeconds)),
                Debug = TakeDebugLines()
            };
        }
    }

    /// <summary>
    /// Each pass of the loop is one tick, and every step that cannot finish uses continue, so all
    /// conditions are checked again from the top. The inside check comes first, so a reconnect into
    /// a running battle goes straight back to fighting.
    /// </summary>
    private static async Task RunAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (!Game.Ready || Game.Player == null || !Kernel.Proxy.IsConnectedToAgentserver)
                {
                    SetState("Waiting");
                    await Task.Delay(1000, token);
                    continue;
                }
                if (IsInside())
                {
                    SetInside(true);
                    await RunInsideAsync(token);
                    SetInside(false);
                    // The cooldown starts only once actually outside. If RunInsideAsync gave up
                    // while still inside, the next tick plays the battle again.
                    if (!IsInside())
                        _nextRunAt = DateTime.UtcNow + BetweenRuns;
                    lock (_lock)
                    {
                        // A queued mode is applied only outside the battle, so a battle never
                        // changes mode partway.
                        if (_nextParty is { } next && !IsInside())
                        {
                            _party = next;
                            _nextParty = null;
                            _exhausted = false;
                            _message = string.Empty;
                            _meet = string.Empty;
                            _unanswered = 0;
                            LogNotify($"[BOI] {(next ? "party" : "solo")} started after the run, {_remaining} run(s) to go");
                        }
                    }
                    continue;
                }
                SetInside(false);
                // Ends when no runs remain or Stop asked to stop after the run. End cancels the
                // token this loop runs on.
                if (_remaining <= 0 || _stopAfterRun)
                {
                    SetState("Finished");
                    End();
                    return;
                }
                if (DateTime.UtcNow < _nextRunAt)
                {
                    SetState("Cooldown");
                    await Task.Delay(1000, token);
                    continue;
                }
                // Bracket 0 means the level fits no battle range, which ends the whole run with an
                // error.
                var bracket = BoiData.Bracket(Game.Player.Level);
                if (bracket == 0)
                {
                    Fail($"level {Game.Player.Level} has no Battle of Infinity");
                    return;
                }
                // the character must not attack anything on the way to the Arena Manager
                if (Kernel.Bot?.Running == true)
                {
                    Kernel.Bot.Stop();
                    await Task.Delay(1000, token);
                }
                // Solo entries need no party, so any party is left and the tick starts again.
                if (!_party && Game.Party.IsInParty)
                {
                    SetState("LeavingParty");
                    Game.Party.Leave();
                    await Task.Delay(2000, token);
                    continue;
                }
                // TravelAsync false ends the tick. TakeOffJobSuitAsync true means it acted and the
                // tick starts again. FormPartyAsync false means the party is not ready yet.
                if (!await TravelAsync(token))
                    continue;
                if (await TakeOffJobSuitAsync(token))
                    continue;
                if (_party && !await FormPartyAsync(token))
                    continue;
                // A successful entry shows on the next tick through IsInside, not through a return
                // value.
                await RegisterAsync(bracket, token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other exception ends the run with its message as the error.
            Fail(ex.Message);
        }
        finally
        {
            // Potions, pills and berserk are unblocked however the loop ends, including on cancel.
            if (Game.Player != null)
            {
                Game.Player.RecoveryItemsBlocked = false;
                Game.Player.BerzerkBlocked = false;
            }
        }
    }

    /// <summary>Marks the character inside or outside the battle; inside, potions, pills
    /// and berserk are blocked.</summary>
    private static void SetInside(bool inside)
    {
        // The player flags are written and traced only when they differ, so calling this every
        // tick logs nothing new.
        _inside = inside;
        var player = Game.Player;
        if (player == null) return;
        if (player.RecoveryItemsBlocked != inside || player.BerzerkBlocked != inside)
        {
            player.RecoveryItemsBlocked = inside;
            player.BerzerkBlocked = inside;
            Trace(inside ? "[BOI] potions, pills and berserk off (inside the battle)"
                         : "[BOI] potions, pills and berserk on again");
        }
    }

    /// <summary>In party mode the master makes the party and invites the members one by one,
    /// in the settings order.</summary>
    private static async Task<bool> FormPartyAsync(CancellationToken token)
    {
        // Master path: leave a party led by someone else, wait out wrong members, then invite one
        // missing member per call. Member path: true only when in the configured leader's party;
        // any other party is left; otherwise it waits for the invite, which OnPartyRequest
        // accepts.
        SetState("Party");
        if (IsLeader)
        {
            if (Game.Party.IsInParty)
            {
                if (Game.Party.Leader?.Name != Game.Player.Name)
                {
                    Game.Party.Leave();
                    await Task.Delay(2000, token);
                    return false;
                }
            }
            var (missing, wrongMembers) = PartyDifference();
            if (wrongMembers.Length > 0)
            {
                // MaxValue marks that no wrong members were seen; the first sight starts the 30 s
                // clock.
                if (_wrongMembersSince == DateTime.MaxValue)
                    _wrongMembersSince = DateTime.UtcNow;
                SetMessage("wrong party members: " + string.Join(", ", wrongMembers));
                if (DateTime.UtcNow - _wrongMembersSince > TimeSpan.FromSeconds(30))
                {
                    // not resolved in 30 s: leave and make the party again
                    _wrongMembersSince = DateTime.MaxValue;
                    LogWarn("[BOI] party with other characters (" + string.Join(", ", wrongMembers) + "): made again");
                    Game.Party.Leave();
                }
                await Task.Delay(InviteInterval, token);
                return false;
            }
            _wrongMembersSince = DateTime.MaxValue;
            if (PartyReady(out var count, out var needed))
            {
                // Invite times are forgotten once the party is complete, so a later rebuild can
                // invite everyone again at once.
                _invited.Clear();
                return true;
            }
            if (missing.Length == 0)
            {
                SetMessage($"waiting for the party to be {needed} ({count}/{needed})");
                await Task.Delay(InviteInterval, token);
                return false;
            }
            SetMessage("waiting for " + string.Join(", ", missing));
            // next name after the last invited, so nobody is stuck in every cycle
            var last = Array.FindIndex(missing, m => string.Equals(m, _lastInvited, StringComparison.OrdinalIgnoreCase));
            for (var step = 0; step < missing.Length; step++)
            {
                var name = missing[(last + 1 + step) % missing.Length];
                if (_invited.TryGetValue(name, out var invited)
                    && DateTime.UtcNow - invited < InviteInterval)
                    continue;
                if (SpawnManager.TryGetEntity<SpawnedPlayer>(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase), out var player))
                {
                    Invite(player.UniqueId, NeededMembers());
                    _invited[name] = DateTime.UtcNow;
                    _lastInvited = name;
                    LogDebug("[BOI] invited " + name);
                    break;
                }
            }
            // Always false after inviting; readiness is checked again on the next tick.
            await Task.Delay(InviteWait, token);
            return false;
        }
        if (Game.Party.IsInParty)
        {
            if (!string.Equals(Game.Party.Leader?.Name, _leader, StringComparison.OrdinalIgnoreCase))
            {
                Game.Party.Leave();
                await Task.Delay(2000, token);
                return false;
            }
            return true;
        }
        SetMessage("waiting for the invite of " + _leader);
        await Task.Delay(2000, token);
        return false;
    }

    /// <summary>Invites a character. A new party that needs more than 4 members while the
    /// party type takes only 4 is made as a party of 8, with the experience shared.</summary>
    private static void Invite(uint uniqueId, int needed)
    {
        // With no PartySettings known, a default instance decides. Already in a party, 4 or fewer
        // needed, or a type that takes more than 4: the usual invite is used.
        var settings = Game.Party.Settings ?? new PartySettings();
        if (Game.Party.IsInParty || needed <= 4 || settings.MaxMember > 4)
        {
            Game.Party.Invite(uniqueId);
            Trace($"[BOI] invited {uniqueId} into the party ({Game.Party.Members?.Count ?? 0} member(s))");
            return;
        }
        var boiSettings = new PartySettings(true, settings.ItemAutoShare, settings.AllowInvitation);
        LogDebug("[BOI] the party type takes 4 members: the party of the battle is made with the experience shared (8)");
        // The new party's first invite goes out as a raw 0x7060 with the target id and the party
        // type byte built from the changed settings.
        var packetOut = new Packet(0x7060);
        packetOut.WriteUInt(uniqueId);
        packetOut.WriteByte(boiSettings.GetPartyType());
        PacketManager.SendPacket(packetOut, PacketDestination.Server);
    }

    /// <summary>
    /// An empty leader name makes this character the master; the compare ignores case.
    /// </summary>
    private static bool IsLeader => string.IsNullOrEmpty(_leader)
                                    || string.Equals(_leader, Game.Player?.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Settings members that are not in the party, and party members that are not
    /// in the settings (ignoring my own character).</summary>
    private static (string[] missing, string[] wrong) PartyDifference()
    {
        // Compares names case-insensitively and leaves out this character and empty names. Members
        // [Ann, Bob, Cy] seen by Ann, with a party of Ann, Bob and Dan, give missing [Cy] and
        // wrong [Dan].
        var self = Game.Player?.Name ?? string.Empty;
        var expected = _members.Where(m => !string.Equals(m, self, StringComparison.OrdinalIgnoreCase)).ToArray();
        var inParty = (Game.Party.Members?.ToArray() ?? Array.Empty<PartyMember>())
            .Select(m => m.Name).Where(n => !string.IsNullOrEmpty(n)
                                            && !string.Equals(n, self, StringComparison.OrdinalIgnoreCase)).ToArray();
        var missing = expected.Where(m => !inParty.Contains(m, StringComparer.OrdinalIgnoreCase)).ToArray();
        var wrong = inParty.Where(n => !expected.Contains(n, StringComparer.OrdinalIgnoreCase)).ToArray();
        return (missing, wrong);
    }

    /// <summary>How many members the party must have: all settings members (besides this
    /// character), at most the number chosen in the panel.</summary>
    private static int NeededMembers()
    {
        // Counts the other configured members plus this character. Members [Ann, Bob, Cy, Dee]
        // seen by Ann give total 4. Size 3 gives 3, size 10 gives min(10, 4) = 4, and size 0 gives
        // 4. The 1..8 clamp applies only when a size is set.
        var total = _members.Count(m => !string.Equals(m, Game.Player?.Name, StringComparison.OrdinalIgnoreCase)) + 1;
        return _size > 0 ? Math.Clamp(Math.Min(_size, total), 1, 8) : total;
    }

    /// <summary>
    /// count and needed are always set for the caller's message. _partyWaitStarted records when the
    /// wait began and goes back to MinValue once ready.
    /// </summary>
    private static bool PartyReady(out int count, out int needed)
    {
        count = Game.Party.Members?.Count ?? 0;
        needed = NeededMembers();
        // not the master of a party: ready only when nobody else is needed
        if (!Game.Party.IsInParty || !string.Equals(Game.Party.Leader?.Name, Game.Player?.Name, StringComparison.OrdinalIgnoreCase))
            return needed <= 1;
        var (missing, wrong) = PartyDifference();
        if (wrong.Length > 0)
            return false;
        // all settings members, no more, enough to reach the size
        if (missing.Length == 0 && count >= needed)
        {
            _partyWaitStarted = DateTime.MinValue;
            return true;
        }
        if (_partyWaitStarted == DateTime.MinValue)
            _partyWaitStarted = DateTime.UtcNow;
        return false;
    }

    private static bool LeaderEntered
    {
        get
        {
            // A leader not in the party list counts as not entered.
            var leader = Game.Party.GetMemberByName(_leader);
            if (leader == null)
                return false;
            // Region id 0 is treated as unknown. Otherwise the leader is taken as entered when
            // inside the battle regions or when no longer in sight.
            if (leader.Position.Region.Id != 0 && BoiData.Regions.Contains(leader.Position.Region.Id))
                return true;
            return !SpawnManager.TryGetEntity<SpawnedPlayer>(p =>
                string.Equals(p.Name, _leader, StringComparison.OrdinalIgnoreCase), out _);
        }
    }

    /// <summary>Walks to the Arena Manager. A false means a step failed and the tick ended.</summary>
    private static async Task<bool> TravelAsync(CancellationToken token)
    {
        // Without a valid meet town nothing moves: the step fails and the tick ends after 10 s.
        if (!BoiTravel.TryParse(_meetArgument, out var town))
        {
            _meet = string.Empty;
            SetState("TravelFailed");
            SetMessage("no Arena Manager town chosen in the manager");
            await Task.Delay(10000, token);
            return false;
        }
        // Dead outside the battle: the town resurrection has to succeed before any walking.
        if (IsDead() && !IsInside()
            && !await ResurrectInTownAsync(token))
            return false;
        // already at the Arena Manager: no travel at all
        if (BoiTravel.ChosenManager(town, BoiTravel.ArriveRange) == null)
        {
            _meet = string.Empty;
            SetState("Travelling");
            Trace($"[BOI] going to the Arena Manager at {BoiTravel.Format(town)} " +
                  $"(now {BoiTravel.Format(Game.Player.Position)}, region {Game.Player.Position.Region.Id}, in town {BoiTravel.IsInTown()})");
            var error = await BoiTravel.GoToArenaManagerAsync(town, SetMessage, token);
            Trace(error == null
                ? "[BOI] at the Arena Manager (" + BoiTravel.Format(Game.Player.Position) + ")"
                : "[BOI] travel failed: " + error);
            if (error != null)
            {
                SetState("TravelFailed");
                SetMessage(error);
                LogWarn("[BOI] " + error);
                await Task.Delay(60000, token);
                return false;
            }
        }
        // Checked again after travel. True only when the manager is within ArriveRange, and its
        // position is then shown as the meeting point.
        var managerNpc = BoiTravel.ChosenManager(town, BoiTravel.ArriveRange);
        _meet = managerNpc == null ? string.Empty : BoiTravel.Format(managerNpc.Position);
        return managerNpc != null;
    }

    private static async Task RegisterAsync(int bracket, CancellationToken token)
    {
        SetState("Registering");
        // Uses a 30 m range here, not ArriveRange, so a character standing a little farther off
        // still registers.
        var manager = BoiTravel.TryParse(_meetArgument, out var town) ? BoiTravel.ChosenManager(town, 30) : null;
        if (manager == null)
        {
            SetMessage("not at the chosen Arena Manager");
            await Task.Delay(3000, token);
            return;
        }
        if (!await DismountAsync(token))
            return;
        // Keeps entry requests at least EntryInterval apart: the last one at t and now t+4 s gives
        // a 6 s wait.
        var wait = _lastEntryRequest + EntryInterval - DateTime.UtcNow;
        if (wait > TimeSpan.Zero)
        {
            SetMessage($"next entry request in {(int)Math.Ceiling(wait.TotalSeconds)} s");
            await Task.Delay(wait, token);
        }
        if (_party && IsLeader)
        {
            var (missing, wrong) = PartyDifference();
            // The party master sends only once PartyReady passes; the missing and wrong names go
            // into the message.
            if (!PartyReady(out var count, out var needed))
            {
                SetMessage($"party not ready: missing {Names(missing)}, wrong {Names(wrong)}");
                return;
            }
        }
        // A member in a party of someone other than the leader returns silently; FormPartyAsync
        // leaves that party on the next tick.
        if (_party && !IsLeader && !string.Equals(Game.Party.Leader?.Name, _leader, StringComparison.OrdinalIgnoreCase))
            return;
        // Members send their request only after the leader entered, in line with the refusal the
        // game gives when the master must enter first.
        if (_party && !IsLeader && !LeaderEntered)
        {
            SetMessage($"waiting for {_leader} to enter");
            await Task.Delay(1000, token);
            return;
        }
        // The refusal is reset before sending so only an answer to this request counts.
        // _registered tells RunInsideAsync that this engine caused the entry, so it is counted
        // once.
        _refusal = -1;
        _registered = true;
        // The Arena Manager is selected and given 1 s before the 0x705A request with its id, byte
        // 2 and the register type for mode and bracket.
        SelectEntity(manager.UniqueId);
        await Task.Delay(1000, token);
        _lastEntryRequest = DateTime.UtcNow;
        _entryAttempts++;
        SetMessage($"entry request {_entryAttempts} sent");
        LogNotify($"[BOI] entry request {_entryAttempts} ({(_party ? "party" : "solo")})");
        var packet = new Packet(0x705A);
        packet.WriteUInt(manager.UniqueId);
        packet.WriteByte(2);
        packet.WriteUInt(BoiData.RegisterType(_party, bracket));
        PacketManager.SendPacket(packet, PacketDestination.Server);
        Trace($"[BOI] 0x705A entry request to the Arena Manager {manager.UniqueId} ({(_party ? "party" : "solo")}, bracket {bracket}, " +
              $"{manager.DistanceToPlayer:0.0} m, party {(Game.Party.IsInParty ? Game.Party.Members?.Count ?? 0 : 0)})");
        // Polls every 250 ms for up to 10 s, stopping early on an answer code or on being inside.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline && _refusal < 0 && !IsInside())
            await Task.Delay(250, token);
        // Entered: the attempt counters and the party wait go back to their start values.
        if (IsInside())
        {
            _unanswered = 0;
            _entryAttempts = 0;
            _partyWaitStarted = DateTime.MinValue;
            return;
        }
        _registered = false;
        // three requests without an answer: go closer and try again
        if (_refusal < 0 && ++_unanswered >= 3)
        {
            _unanswered = 0;
            SetMessage("the Arena Manager does not answer: going closer");
            if (manager.DistanceToPlayer > 3)
                Move(BoiTravel.Near(manager.Position, 3));
            await Task.Delay(2000, token);
        }
        else if (_refusal >= 0)
            _unanswered = 0;
        if (_refusal >= 0)
            LogNotify($"[BOI] entry refused: code {_refusal}");
        switch (_refusal)
        {
            case -1: // no answer yet
                break;
            // Every entry of the day is used up: the run ends with the Exhausted state. _exhausted
            // is set under the lock because GetStatus reads it there.
            case BoiData.RefusedTooManyTimes: // every entry of the day taken
                lock (_lock)
                    _exhausted = true;
                SetMessage("the runs of today are used up");
                SetState("Exhausted");
                End();
                return;
            case BoiData.RefusedLevel: // level outside the ranges
                Fail("the level does not fit the battle");
                return;
            // The game refuses because of the party, so it is left and the next tick re-forms or
            // stays solo as the mode needs.
            case BoiData.RefusedInParty:
                Game.Party.Leave();
                break;
            case BoiData.RefusedMasterFirst: // party mode: the party master enters first
                SetMessage("the party master enters first");
                break;
            case BoiData.RefusedNotInParty:
                SetMessage("not in a party");
                break;
            // Waits an extra 10 s on top of the usual register pause.
            case BoiData.RefusedCannotReenterYet:
                SetMessage("cannot enter again yet");
                await Task.Delay(10000, token);
                break;
            case BoiData.RefusedJobSuit: // a job suit is on
                SetMessage("refused: a job suit is on (43)");
                break;
            case 41:
            default:
                SetMessage($"entry refused: code {_refusal}");
                LogWarn($"[BOI] entry refused with the unknown code {_refusal}");
                break;
        }
        await Task.Delay(RegisterInterval, token);
    }

    private static string Names(string[] names)
        => names.Length == 0 ? "-" : string.Join(", ", names);

    /// <summary>
    /// A battle entered through this engine's own request is counted once here. The per-battle
    /// flags are reset before any step reads them.
    /// </summary>
    private static async Task RunInsideAsync(CancellationToken token)
    {
        if (_registered)
        {
            _registered = false;
            CountEntry();
        }
        _finished = false;
        _died = false;
        _morphLost = false;
        _stage = 0;
        var bracket = BoiData.Bracket(Game.Player.Level);
        if (_party)
            await WaitForPartyInsideAsync(token);
        if (!IsInside())
            return;
        await StartBattleAsync(bracket, token);
        await MorphAsync(bracket, token);
        await FightAsync(bracket, token);
        // Loot is picked only when the last stage was reported done.
        if (_finished && IsInside())
            await PickAsync(token);
        SetState("Leaving");
        // Waits up to LeaveTimeout for the game to move the character out. A character still
        // inside afterwards is handled again by RunAsync.
        var until = DateTime.UtcNow + LeaveTimeout;
        while (IsInside() && DateTime.UtcNow < until)
            await Task.Delay(1000, token);
    }

    private static void CountEntry()
    {
        lock (_lock)
        {
            // Each entry gets a new id, the mode and the UTC time. Past 20 entries the oldest is
            // removed, and the remaining count drops by one, never below 0.
            _entries.Add(new BoiEntry { Id = Guid.NewGuid().ToString("N"), Mode = _party ? "party" : "solo", Time = DateTime.UtcNow });
            if (_entries.Count > MaxEntries)
                _entries.RemoveAt(0);
            _remaining = Math.Max(0, _remaining - 1);
        }
        LogNotify($"[BOI] entered the {(_party ? "party" : "solo")} battle");
    }

    private static async Task WaitForPartyInsideAsync(CancellationToken token)
    {
        SetState("Entered");
        var until = DateTime.UtcNow + PartyWaitInside;
        while (IsInside() && DateTime.UtcNow < until)
        {
            // Expects every configured member and the leader, minus this character, without
            // duplicates. Members [Ann, Bob] with leader Ann, seen by Bob, give expected [Ann].
            var expected = _members.Append(_leader)
                .Where(name => !string.IsNullOrEmpty(name) && !string.Equals(name, Game.Player.Name, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var inSight = expected.Count(name => SpawnManager.TryGetEntity<SpawnedPlayer>(
                p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase), out _));
            // Returns once nobody is expected or all are in sight. The check repeats every
            // SkillCooldownMs (5 s) until PartyWaitInside runs out or the character is outside.
            if (expected.Length == 0)
                return;
            if (inSight >= expected.Length)
                return;
            SetMessage($"{inSight}/{expected.Length} party members inside");
            await Task.Delay(SkillCooldownMs, token);
        }
    }

    /// <summary>The party starts the battle: the master asks the NPC of the game, the members wait.</summary>
    private static async Task StartBattleAsync(int bracket, CancellationToken token)
    {
        // Solo, no party, or the party master: this character starts the battle itself.
        if (!_party || !Game.Party.IsInParty || Game.Party.IsLeader)
        {
            await BeginBattleAsync(bracket, token);
            return;
        }
        SetState("Preparing");
        SetMessage($"waiting for the party master {Game.Party.Leader?.Name ?? "?"} to start the battle");
        var wait = DateTime.UtcNow + MasterStartWait;
        // Members wait for OnStage to report a stage above 0, for up to MasterStartWait. After
        // that they start it themselves.
        while (IsInside() && _stage == 0 && DateTime.UtcNow < wait && !token.IsCancellationRequested)
        {
            // the master left: this character is the master now and starts the battle itself
            if (Game.Party.IsInParty && Game.Party.IsLeader)
            {
                LogNotify("[BOI] the party master left: this character is the master now and starts the battle");
                await BeginBattleAsync(bracket, token);
                return;
            }
            await Task.Delay(1000, token);
        }
        if (IsInside() && _stage == 0)
        {
            LogWarn($"[BOI] the battle was not started in {MasterStartWait.TotalMinutes:0} min: starting it from this character");
            await BeginBattleAsync(bracket, token);
        }
    }

    /// <summary>
    /// Moves to the entrance, then looks for the mode's dungeon manager NPC up to SearchAttempts
    /// times, 2 s apart. When found, it is selected, then 0x7588 with byte 1 is sent, then 0x704B
    /// with the NPC id. A missing NPC is logged and the sequence goes on.
    /// </summary>
    private static async Task BeginBattleAsync(int bracket, CancellationToken token)
    {
        SetState("Preparing");
        Move(BoiData.Entrance);
        await Task.Delay(1000, token);
        var codeName = BoiData.DungeonManager(_party, bracket);
        SpawnedNpc? npc = null;
        for (var attempt = 1; attempt <= SearchAttempts; attempt++)
        {
            if (SpawnManager.TryGetEntity<SpawnedNpc>(n => n.Record?.CodeName == codeName, out npc))
                break;
            SetMessage($"{codeName} not found ({attempt}/{SearchAttempts})");
            Move(BoiData.Entrance);
            await Task.Delay(2000, token);
        }
        if (npc != null)
        {
            SelectEntity(npc.UniqueId);
            await Task.Delay(2000, token);
            var stage1 = new Packet(0x7588);
            stage1.WriteByte(1);
            PacketManager.SendPacket(stage1, PacketDestination.Server);
            await Task.Delay(1000, token);
            var go = new Packet(0x704B);
            go.WriteUInt(npc.UniqueId);
            PacketManager.SendPacket(go, PacketDestination.Server);
        }
        else
            LogWarn($"[BOI] {codeName} not found after {SearchAttempts} tries: going on");
        // Ends at the morph stones so MorphAsync can find its stone.
        Move(BoiData.MorphStones);
        await Task.Delay(SkillCooldownMs, token);
    }

    private static async Task MorphAsync(int bracket, CancellationToken token)
    {
        SetState("Morphing");
        _morphLost = false;
        // _morphing keeps OnRemoveBuff from flagging a lost morph while the morph is being
        // changed; finally clears it even on cancel.
        _morphing = true;
        try
        {
        var codeName = BoiData.MorphStone(_party, bracket, _morph);
        var morphed = false;
        // Up to SearchAttempts tries while inside. Each try snapshots the morph buff tokens, sends
        // 0x7588 with byte 3 and the stone id, then checks once a second for 5 s.
        for (var attempt = 1; attempt <= SearchAttempts && !morphed && IsInside(); attempt++)
        {
            if (!SpawnManager.TryGetEntity<SpawnedNpc>(n => n.Record?.CodeName == codeName, out var npc))
            {
                SetMessage($"{codeName} not found ({attempt}/{SearchAttempts})");
                Move(BoiData.MorphStones);
                await Task.Delay(2000, token);
                continue;
            }
            var before = MorphBuffTokens();
            var packet = new Packet(0x7588);
            packet.WriteByte(3);
            packet.WriteUInt(npc.UniqueId);
            PacketManager.SendPacket(packet, PacketDestination.Server);
            for (var wait = 0; wait < 5 && !morphed; wait++)
            {
                await Task.Delay(1000, token);
                morphed = HasMorph(before);
            }
            if (!morphed)
            {
                SetMessage($"the morph did not take ({attempt}/{SearchAttempts})");
                Move(BoiData.MorphStones);
                await Task.Delay(2000, token);
            }
        }
        if (morphed)
            Trace("[BOI] morphed");
        else
            LogWarn($"[BOI] no morph after {SearchAttempts} tries ({codeName}): fighting without it");
        // With or without a morph, the character walks to the approach point and then the center
        // where the fight takes place.
        Move(BoiData.Approach);
        await Task.Delay(3000, token);
        Move(BoiData.Center);
        await Task.Delay(1000, token);
        }
        finally
        {
            _morphing = false;
        }
    }

    /// <summary>Tokens of the morph buffs present: a new token means a morph was applied.</summary>
    private static HashSet<uint> MorphBuffTokens()
    {
        // Returns an empty set when there is no player; the buff list is copied with ToArray
        // before filtering.
        return Game.Player?.State.ActiveBuffs.ToArray()
            .Where(b => b.Record?.Basic_Code?.StartsWith(BoiData.MorphSkillPrefix) == true)
            .Select(b => b.Token).ToHashSet() ?? [];
    }

    private static bool HasMorph(HashSet<uint> before)
    {
        // Counts a morph buff of the chosen letter, or any morph buff whose token was not there
        // before. With morph B, a newly applied SKILL_MUHAN_A_ buff also counts.
        var wanted = "SKILL_MUHAN_" + _morph + "_";
        return Game.Player?.State.ActiveBuffs.ToArray().Any(b =>
        {
            var code = b.Record?.Basic_Code;
            return code != null && code.StartsWith(BoiData.MorphSkillPrefix)
                && (code.StartsWith(wanted) || !before.Contains(b.Token));
        }) == true;
    }

    private static async Task FightAsync(int bracket, CancellationToken token)
    {
        SetState("Fighting");
        // Skills are tried in list order, and the first one ready is cast, so earlier entries are
        // preferred.
        var skills = _highest ? BoiData.HighestAttackSkills(_party, bracket, _morph)
                              : BoiData.AttackSkills(_party, bracket, _morph);
        if (skills.Length == 0)
            SetMessage("the morph skills are unknown");
        else
            LogNotify("[BOI] attacks" + (_highest ? " (highest)" : string.Empty) + ": " + string.Join(", ",
                skills.Select(id => $"{id} {Game.ReferenceManager.GetRefSkill(id)?.Basic_Code}")));
        var target = 0u;
        var moves = 0;
        while (IsInside() && !_finished && !token.IsCancellationRequested)
        {
            // After dying: resurrect, then morph again and reset the target, cast counter and
            // cooldowns, since earlier readiness times no longer apply.
            if (_died || IsDead())
            {
                await ResurrectAsync(token);
                _died = false;
                if (!IsInside())
                    break;
                Move(BoiData.MorphStones);
                await Task.Delay(4000, token);
                await MorphAsync(bracket, token);
                SetState("Fighting");
                target = 0;
                _castAttempts = 0;
                lock (_skillReady) _skillReady.Clear();
                continue;
            }
            // A lost morph (set by OnRemoveBuff) sends the character back to the stones.
            // MorphAsync resets the flag.
            if (_morphLost)
            {
                Move(BoiData.MorphStones);
                await Task.Delay(2000, token);
                await MorphAsync(bracket, token);
                SetState("Fighting");
                continue;
            }
            SpawnedMonster? mob = FindTarget(target);
            if (mob == null)
            {
                // No target within range: walk back toward the center. After 5 moves without
                // getting within 3 m, one random step is taken and the count restarts.
                target = 0;
                var distance = Game.Player.Position.DistanceTo(BoiData.Center);
                if (distance > 3)
                {
                    if (moves++ < 5)
                        Move(BoiData.Center);
                    else
                    {
                        MoveRandomly();
                        moves = 0;
                    }
                }
                await Task.Delay(500, token);
                continue;
            }
            target = mob.UniqueId;
            TraceFight(mob);
            // FirstOrDefault gives 0 when no skill is ready, and the loop then waits 500 ms.
            var skill = skills.FirstOrDefault(IsSkillReady);
            if (skill == 0)
            {
                await Task.Delay(500, token);
                continue;
            }
            // three casts without one coming through: possibly stuck, move a bit
            if (++_castAttempts >= 3)
            {
                _castAttempts = 0;
                MoveRandomly();
                await Task.Delay(1000, token);
            }
            Cast(skill, mob.UniqueId);
            SelectEntity(mob.UniqueId);
            // 5000 / 2 + 500 gives 3 s between casts.
            await Task.Delay(SkillCooldownMs / 2 + 500, token);
        }
    }

    // ----- death -------------------------------------------------------------------

    /// <summary>The character is dead.</summary>
    private static bool IsDead()
    {
        var player = Game.Player;
        // False when there is no player.
        return player is { State.LifeState: LifeState.Dead };
    }

    /// <summary>
    /// The character is dead outside the battle: it is resurrected in town before the
    /// Arena Manager is walked to; false means the resurrection did not complete.
    /// </summary>
    private static async Task<bool> ResurrectInTownAsync(CancellationToken token)
    {
        SetState("Travelling");
        SetMessage("dead: resurrecting in town");
        LogWarn("[BOI] the character is dead: resurrecting in town before going to the Arena Manager");
        // Up to 3 requests through the helper. On failure the step waits 60 s and returns false,
        // ending the tick.
        if (!await AutomationHelpers.ResurrectInTownAsync(token, 3,
                attempt => Trace($"[BOI] resurrection in town requested ({attempt}/3)")))
        {
            SetState("TravelFailed");
            SetMessage("dead: the resurrection in town was not done");
            LogWarn("[BOI] still dead after 3 resurrection requests; tried again in a minute");
            await Task.Delay(60000, token);
            return false;
        }
        LogNotify("[BOI] resurrected in town");
        return true;
    }

    /// <summary>
    /// When already alive again, only pauses briefly. Otherwise sends 0x3053 with byte 0x81, waits
    /// up to 10 s for life, and repeats while dead and inside, warning every third request.
    /// </summary>
    private static async Task ResurrectAsync(CancellationToken token)
    {
        if (!IsDead())
        {
            SetMessage("resurrected: fighting again");
            LogNotify("[BOI] resurrected, fighting again");
            await Task.Delay(1000, token);
            return;
        }
        SetMessage("died in the battle: resurrecting");
        LogWarn("[BOI] died in the battle: resurrecting");
        var attempts = 0;
        while (IsDead() && IsInside() && !token.IsCancellationRequested)
        {
            attempts++;
            var packet = new Packet(0x3053, true);
            packet.WriteByte(0x81);
            PacketManager.SendPacket(packet, PacketDestination.Server);
            Trace($"[BOI] resurrection request {attempts} (0x3053 81)");
            var nextRequest = DateTime.UtcNow.AddSeconds(10);
            while (IsDead() && IsInside() && DateTime.UtcNow < nextRequest)
                await Task.Delay(500, token);
            if (IsDead() && attempts % 3 == 0)
                LogWarn($"[BOI] still dead after {attempts} resurrection requests");
        }
        if (!IsDead())
        {
            SetMessage("resurrected: fighting again");
            LogNotify($"[BOI] resurrected after {attempts} request(s), fighting again");
            await Task.Delay(2000, token);
        }
    }

    // ----- pick, navigation ------------------------------------------------------

    private static async Task PickAsync(CancellationToken token)
    {
        SetState("Picking");
        // The morph buffs are cancelled first, then loot around PickArea is collected within 30 m
        // for 30 s or until the character is moved out.
        RemoveMorph();
        Move(BoiData.PickArea);
        await Task.Delay(2000, token);
        var center = BoiData.PickArea;
        var until = DateTime.UtcNow.AddSeconds(30);
        while (IsInside() && DateTime.UtcNow < until && !token.IsCancellationRequested)
        {
            PickupManager.RunPlayer(Game.Player.Position, center, 30);
            await Task.Delay(1000, token);
        }
    }

    /// <summary>Living monster inside the battle, nearest first, kept while it is alive.</summary>
    private static SpawnedMonster? FindTarget(uint current)
    {
        // Keeps the current target while it is alive and within AttackRadius. Otherwise the
        // nearest living monster within 40 m is chosen, and null is returned when there is none.
        if (current != 0 && SpawnManager.TryGetEntity<SpawnedMonster>(current, out var kept)
            && kept.State.LifeState != LifeState.Dead && kept.DistanceToPlayer < AttackRadius)
            return kept;
        if (!SpawnManager.TryGetEntities<SpawnedMonster>(m => m.State.LifeState != LifeState.Dead
            && m.DistanceToPlayer < AttackRadius, out var mobs))
            return null;
        return mobs.OrderBy(m => m.DistanceToPlayer).FirstOrDefault();
    }

    private const double AttackRadius = 40;
    /// <summary>
    /// Also used as the wait for the party inside and after moving to the morph stones.
    /// </summary>
    private const int SkillCooldownMs = 5000;

    /// <summary>When each skill cast can be cast again.</summary>
    private static readonly Dictionary<uint, DateTime> _skillReady = new();

    private static bool IsSkillReady(uint skill)
    {
        lock (_skillReady)
            return !_skillReady.TryGetValue(skill, out var ready) || DateTime.UtcNow >= ready;
    }

    internal static void OnOwnCast(uint skill)
    {
        // A confirmed own cast blocks that skill for SkillCooldownMs and resets the stuck counter.
        lock (_skillReady) _skillReady[skill] = DateTime.UtcNow.AddMilliseconds(SkillCooldownMs);
        _castAttempts = 0;
    }

    /// <summary>Answer code of the Arena Manager to the entry request.</summary>
    internal static void OnRegisterAnswer(byte code)
    {
        // The code is stored only while the state is Registering, so a late answer cannot change
        // the result of a later step.
        Trace($"[BOI] 0xB05A answer of the Arena Manager: code {code} (state {_state})");
        if (_state == "Registering")
            _refusal = code;
    }

    /// <summary>Stage of the battle; finished means the last stage is done.</summary>
    internal static void OnStage(int stage, bool finished)
    {
        // Ignored outside the battle. A stage of 0 does not overwrite a known stage, and finished
        // ends the fight loop.
        if (!_inside)
            return;
        if (stage > 0 && stage != _stage)
            Trace($"[BOI] stage {stage}");
        if (stage > 0)
            _stage = stage;
        if (finished)
        {
            Trace("[BOI] last stage done");
            _finished = true;
        }
    }

    /// <summary>The character's state for the post-mortem: health, target, and the monsters
    /// nearby that attack the character.</summary>
    private static string DescribeFight(SpawnedMonster? target)
    {
        var player = Game.Player;
        if (player == null) return string.Empty;
        // A monster shows its name, or its code name, or "?".
        string Describe(SpawnedMonster m) =>
            $"{m.Record?.GetRealName(false) ?? m.Record?.CodeName ?? "?"} ({m.Rarity}, HP {m.Health}/{m.MaxHealth}, {m.DistanceToPlayer:0} m)";
        // Lists at most 6 living monsters attacking the character, nearest first.
        var attackers = SpawnManager.TryGetEntities<SpawnedMonster>(
            m => m.AttackingPlayer && m.State.LifeState != LifeState.Dead, out var list)
            ? list.OrderBy(m => m.DistanceToPlayer).Take(6).Select(Describe).ToList()
            : new List<string>();
        // Uses long so the multiply cannot overflow: 1500 of 6000 HP gives 25.
        var pct = player.MaximumHealth > 0 ? (int)(player.Health * 100L / player.MaximumHealth) : 0;
        return $"HP {pct}% ({player.Health}/{player.MaximumHealth}), stage {_stage}, " +
               $"target {(target == null ? "-" : Describe(target))}, attacking the character: {(attackers.Count == 0 ? "-" : string.Join("; ", attackers))}";
    }

    private static void TraceFight(SpawnedMonster? target)
    {
        try
        {
            // The description is refreshed on every call for the death log, but traced at most
            // every 5 s. Any exception goes only to the debug log so the fight loop carries on.
            _lastFight = DescribeFight(target);
            if (_debug && DateTime.UtcNow - _lastFightTrace >= TimeSpan.FromSeconds(5))
            {
                _lastFightTrace = DateTime.UtcNow;
                Trace("[BOI] fight: " + _lastFight);
            }
        }
        catch (Exception ex)
        {
            Log.Debug("[BOI] fight trace failed: " + ex.Message);
        }
    }

    private static void OnPlayerDied()
    {
        // Inside the battle, the last fight description is logged, and _died makes FightAsync
        // resurrect.
        if (_inside)
            LogWarn("[BOI] died in the battle. Last seen: " + _lastFight);
        Trace($"[BOI] the character died (state {_state}, inside {_inside}, stage {_stage})");
        if (_inside)
            _died = true;
        // dead on the way to the Arena Manager: resurrect in town at once,
        // travel would loop on a dead character otherwise
        var cts = _cts;
        // Dead while travelling outside: a separate task tied to the run token asks for a town
        // resurrection after 1.5 s.
        if (!_inside && cts is { IsCancellationRequested: false }
            && _state is "Travelling" or "TravelFailed")
        {
            LogWarn("[BOI] died on the way to the Arena Manager: resurrecting in town at once");
            var token = cts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1500, token);
                    await AutomationHelpers.ResurrectInTownAsync(token, 3,
                        attempt => Trace($"[BOI] resurrection in town requested ({attempt}/3)"));
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Log.Debug("[BOI] resurrection in town failed: " + ex.Message); }
            });
        }
    }

    private static void OnRemoveBuff(SkillInfo buff)
    {
        // A morph buff removed during the fight marks the morph lost. MorphAsync, Picking and a
        // finished battle are excluded, since RemoveMorph removes the buffs there.
        if (_inside && !_morphing && !_finished && _state == "Fighting"
            && buff?.Record?.Basic_Code?.StartsWith(BoiData.MorphSkillPrefix) == true)
            _morphLost = true;
    }

    /// <summary>Party mode: only the master's party invite is accepted.</summary>
    private static void OnPartyRequest()
    {
        // Acts only during a party run and only for characters that are not the master.
        if (_cts == null || !_party || IsLeader || Game.AcceptanceRequest == null)
            return;
        var name = Game.AcceptanceRequest.Player?.Name;
        // Only an invite from the configured leader is accepted; an invite from a character not in
        // sight has no name and is ignored.
        if (string.Equals(name, _leader, StringComparison.OrdinalIgnoreCase))
        {
            LogDebug("[BOI] invitation of " + name + ": accepted");
            Game.AcceptanceRequest.Accept();
        }
        else
            LogDebug("[BOI] invitation of " + (name ?? $"unknown player #{Game.AcceptanceRequest.PlayerUniqueId} (not in sight)") + ": ignored, waiting for " + _leader);
    }

    /// <summary>Answer of the game to the last party invite.</summary>
    internal static void OnInviteAnswer(Packet packet)
    {
        if (_cts == null || !_party) return;
        var bytes = packet.GetBytes();
        // A first byte of 1 counts as sent; anything else is logged with the raw bytes in hex.
        if (bytes.Length > 0 && bytes[0] == 1)
            LogDebug("[BOI] invitation of " + _lastInvited + ": sent");
        else
            LogWarn($"[BOI] invitation of {_lastInvited}: refused by the game ({BitConverter.ToString(bytes)})");
    }

    /// <summary>The connection dropped: the engine waits for the game again.</summary>
    private static void OnDisconnected()
    {
        Trace($"[BOI] disconnected from the game server (state {_state}, inside {_inside}, stage {_stage})");
        // Only changes the shown state; RunAsync itself waits while the game is not ready.
        if (_cts != null)
            SetState("Waiting");
    }

    internal static async Task<bool> DismountAsync(CancellationToken token)
    {
        // True when there is no ride or the helper got the character off it.
        if (Game.Player?.HasActiveVehicle != true)
            return true;
        SetMessage("getting off the ride");
        if (await AutomationHelpers.DismountAsync(token, null))
            return true;
        SetMessage("could not get off the ride");
        return false;
    }

    private static bool IsInside()
    {
        var player = Game.Player;
        // A dropped connection counts as outside.
        if (player == null || !Kernel.Proxy.IsConnectedToAgentserver)
            return false;
        if (BoiData.Regions.Contains(player.Position.Region.Id))
            return true;
        // Besides the battle regions, any NPC_MUHAN_..._MANAGER in sight also means inside.
        return SpawnManager.TryGetEntity<SpawnedNpc>(n => n.Record?.CodeName?.StartsWith("NPC_MUHAN_") == true
            && n.Record.CodeName.EndsWith("_MANAGER"), out _);
    }

    // ----- job suit ---------------------------------------------------------------

    /// <summary>A job suit on makes the Arena Manager refuse the entry (code 43): it is taken
    /// off in town into a free inventory slot and put on again after the battles.</summary>
    private static async Task<bool> TakeOffJobSuitAsync(CancellationToken token)
    {
        // Only equipped job outfit items whose TypeID4 is not 4 or 5 are taken off. True means the
        // step acted and the tick restarts. False means no suit was found, or the character is
        // outside town after a 2 s wait.
        var suit = Game.Player.Inventory.GetEquippedPartItems().FirstOrDefault(i =>
            i.Record != null && i.Record.IsJobOutfit && i.Record.TypeID4 is not 4 and not 5);
        if (suit == null)
        {
            _suitTries = 0;
            return false;
        }
        SetState("JobSuit");
        var name = suit.Record.GetRealName(false);
        if (!BoiTravel.IsInTown())
        {
            SetMessage("the job suit [" + name + "] comes off in the town");
            await Task.Delay(2000, token);
            return false;
        }
        // A character in a party leaves it first and takes the suit off on a later tick.
        if (Game.Party.IsInParty)
        {
            LogNotify("[BOI] leaving the party to take off the job suit [" + name + "]");
            Game.Party.Leave();
            await Task.Delay(2000, token);
            return true;
        }
        var slot = Game.Player.Inventory.GetFreeSlot();
        // A slot of 0 means no free slot. The warning is logged only on the first try, though the
        // message stays.
        if (slot == 0)
        {
            if (_suitTries++ == 0)
                LogWarn("[BOI] no free inventory slot to take off the job suit [" + name + "]");
            SetMessage("no free inventory slot to take off the job suit [" + name + "]");
            await Task.Delay(10000, token);
            return true;
        }
        if (_suitTries++ % 3 == 0)
            LogNotify("[BOI] taking off the job suit [" + name + "]");
        // The code name and original slot are saved and flushed before the move, so a later
        // RestoreJobSuitLater, even after a restart, knows where the suit goes.
        PlayerConfig.Set(RemovedSuitKey, $"{suit.Record.CodeName}|{suit.Slot}");
        PlayerConfig.Save(true);
        SetMessage("taking off the job suit [" + name + "]");
        MoveSuit(suit.Slot, slot);
        await Task.Delay(8000, token);
        return true;
    }

    /// <summary>Puts the job suit taken off back on, in town, once no battle runs.</summary>
    private static void RestoreJobSuitLater()
    {
        // Returns at once when nothing is saved, or when a restore task already runs.
        if (string.IsNullOrEmpty(PlayerConfig.Get<string>(RemovedSuitKey, string.Empty)))
            return;
        if (Interlocked.Exchange(ref _restoring, 1) == 1)
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Up to 40 tries, 3 s apart. It gives up as soon as a run starts, skips ticks
                // outside town or before the game is ready, and leaves a party first.
                for (var attempt = 0; attempt < 40; attempt++)
                {
                    await Task.Delay(3000);
                    if (_cts != null)
                        return;
                    if (!Game.Ready || Game.Player?.Inventory == null || !BoiTravel.IsInTown())
                        continue;
                    if (Game.Party.IsInParty)
                    {
                        Game.Party.Leave();
                        continue;
                    }
                    if (PutSuitOn(attempt))
                        return;
                }
                LogWarn("[BOI] the job suit could not be put on again");
            }
            finally
            {
                Interlocked.Exchange(ref _restoring, 0);
            }
        });
    }

    /// <summary>True when the job suit is back on (or there is nothing more to try).</summary>
    private static bool PutSuitOn(int attempt)
    {
        // The saved value is "code|slot"; "X|7" puts X back into slot 7. A malformed value is
        // forgotten.
        var saved = PlayerConfig.Get<string>(RemovedSuitKey, string.Empty).Split('|');
        if (saved.Length != 2 || !byte.TryParse(saved[1], out var slot))
        {
            ForgetKey(RemovedSuitKey);
            return true;
        }
        var codeName = saved[0];
        // Already equipped: the key is cleared and the restore is done.
        if (Game.Player.Inventory.GetEquippedPartItems().Any(i => i.Record?.CodeName == codeName))
        {
            ForgetKey(RemovedSuitKey);
            return true;
        }
        // Searches only items at slot 13 or above; a suit not found there is forgotten with a
        // warning.
        var suit = Game.Player.Inventory.GetItem(i =>
            i?.Record?.CodeName == codeName && i.Slot >= 13);
        if (suit == null)
        {
            LogWarn("[BOI] the job suit taken off (" + codeName + ") is not in the inventory any more");
            ForgetKey(RemovedSuitKey);
            return true;
        }
        if (attempt % 3 == 0)
            LogNotify("[BOI] putting the job suit [" + suit.Record.GetRealName(false) + "] on again");
        MoveSuit(suit.Slot, slot);
        // False after sending the move, so the next try checks that the suit is actually back on.
        return false;
    }

    private static void MoveSuit(byte from, byte to) => AutomationHelpers.MoveEquipment(from, to);

    private static void ForgetKey(string key)
    {
        // An empty value is what RestoreJobSuitLater treats as nothing saved.
        PlayerConfig.Set(key, string.Empty);
        PlayerConfig.Save(true);
    }
    private static void Move(Position destination)
    {
        try
        {
            // Errors are only logged, so the calling step goes on as if the move was sent.
            Game.Player.MoveTo(destination, false, 0, 3000);
        }
        catch (Exception ex)
        {
            LogDebug("[BOI] move failed: " + ex.Message);
        }
    }

    private static void MoveRandomly()
    {
        var random = Random.Shared;
        var origin = Game.Player.Position;
        // Random.Next with 11 as the upper bound gives offsets from -10 to 10 on each axis.
        Move(new Position(origin.X + random.Next(-10, 11), origin.Y + random.Next(-10, 11), default));
        LogDebug("[BOI] possibly stuck, moving");
    }

    private static void SelectEntity(uint uniqueId)
    {
        // Sends 0x7045 with the entity id to select it.
        var selectPacket = new Packet(0x7045);
        selectPacket.WriteUInt(uniqueId);
        PacketManager.SendPacket(selectPacket, PacketDestination.Server);
    }

    private static uint _lastCastSkill;
    private static DateTime _lastCastTrace = DateTime.MinValue;

    private static void Cast(uint skill, uint target)
    {
        // Logs a cast only when the skill changes or 5 s have passed, so repeated casts of one
        // skill do not flood the debug queue.
        if (_debug && (skill != _lastCastSkill || DateTime.UtcNow - _lastCastTrace >= TimeSpan.FromSeconds(5)))
        {
            _lastCastSkill = skill;
            _lastCastTrace = DateTime.UtcNow;
            Trace($"[BOI] cast skill {skill} on {target}");
        }
        // The 0x7074 packet carries bytes 1 and 4, the skill id, byte 1 and the target id.
        var packet = new Packet(0x7074);
        packet.WriteByte(1);
        packet.WriteByte(4);
        packet.WriteUInt(skill);
        packet.WriteByte(1);
        packet.WriteUInt(target);
        PacketManager.SendPacket(packet, PacketDestination.Server);
    }

    private static void RemoveMorph()
    {
        // Every morph buff gets its own 0x7074 with byte 5 and the buff id; other buffs stay.
        foreach (var buff in Game.Player.State.ActiveBuffs.ToArray())
        {
            if (buff.Record?.Basic_Code?.StartsWith(BoiData.MorphSkillPrefix) != true)
                continue;
            var packet = new Packet(0x7074);
            packet.WriteByte(1);
            packet.WriteByte(5);
            packet.WriteUInt(buff.Id);
            packet.WriteByte(0);
            PacketManager.SendPacket(packet, PacketDestination.Server);
        }
    }

    // ----- lifecycle ---------------------------------------------------------------

    /// <summary>Step shown in the manager; a new step clears the message.</summary>
    private static void SetState(string state)
    {
        lock (_lock)
        {
            // Repeating the current state changes nothing, so the message is kept. A new state
            // clears it and is traced outside the lock.
            if (_state == state)
                return;
            _state = state;
            _message = string.Empty;
        }
        Trace("[BOI] step " + state);
    }

    /// <summary>Message shown in the manager, logged when it changes.</summary>
    private static void SetMessage(string message)
    {
        lock (_lock)
        {
            // An unchanged message is not logged again, so per-tick calls log each message once.
            if (_message == message)
                return;
            _message = message;
        }
        LogDebug("[BOI] " + message);
    }

    private static void Fail(string message)
    {
        SetMessage(message);
        SetState("Error");
        // SetState just cleared the message, so it is written again to stay visible next to the
        // Error state.
        lock (_lock) _message = message;
        LogWarn("[BOI] " + message);
        End();
    }

    private static void End()
    {
        // The cancel happens under the lock; the suit restore and the finished event run outside
        // it.
        lock (_lock)
        {
            _cts?.Cancel();
            _cts = null;
            ClientlessManager.FastReconnect = false;
        }
        RestoreJobSuitLater();
        EventManager.FireEvent("OnBoiFinished");
    }

    private static readonly object _lock = new();
    private static string _morph = "A";
    private static string _leader = string.Empty;
    private static string[] _members = Array.Empty<string>();
    private static readonly TimeSpan EntryInterval = TimeSpan.FromSeconds(10);
    private static DateTime _lastEntryRequest = DateTime.MinValue;
    /// <summary>
    /// Last invite time per name, case-insensitive; cleared once the party is ready.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _invited = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Start of the current stretch with wrong members; MaxValue when none are seen.
    /// </summary>
    private static DateTime _wrongMembersSince = DateTime.MaxValue;
    private static readonly TimeSpan InviteWait = TimeSpan.FromSeconds(3);
    private static string _lastInvited = string.Empty;
    /// <summary>
    /// When the master started waiting for a full party; MinValue while not waiting.
    /// </summary>
    private static DateTime _partyWaitStarted = DateTime.MinValue;
    private static readonly TimeSpan LeaveTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Raw town text from Start, parsed on each use. _meet holds the formatted manager position
    /// shown in the status.
    /// </summary>
    private static string _meetArgument = string.Empty;
    private static string _meet = string.Empty;
    /// <summary>
    /// Compared as text by OnRegisterAnswer, OnRemoveBuff and OnPlayerDied, so the state names must
    /// stay exactly as SetState writes them.
    /// </summary>
    private static string _state = "Idle";
    private static string _message = string.Empty;
    private static readonly List<BoiEntry> _entries = new();
    private static volatile int _refusal = -1; // -1 until a code arrives
    private static int _suitTries;
    private static int _unanswered;
    /// <summary>
    /// Volatile because OnOwnCast resets it from another thread.
    /// </summary>
    private static volatile int _castAttempts;
    private static readonly TimeSpan MasterStartWait = TimeSpan.FromMinutes(3);
    private const int SearchAttempts = 5;

    /// <summary>PlayerConfig key holding the job suit taken off before the run.</summary>
    private const string RemovedSuitKey = "RSBot.BattleOfInfinity.RemovedJobSuit";
    private static int _restoring; // Interlocked: keeps two tasks from putting the suit on at once
    /// <summary>
    /// These flags are set by event handlers and read by the loop task, hence volatile.
    /// </summary>
    private static volatile bool _registered;
    private static volatile bool _finished;
    private static volatile bool _died;
    private static volatile bool _morphLost;
    private static volatile bool _morphing;
    /// <summary>
    /// Last fight description, logged when the character dies in the battle.
    /// </summary>
    private static string _lastFight = string.Empty;
    private static DateTime _lastFightTrace = DateTime.MinValue;
}
