using CalviVik.Manager.Protocol;
using RSBot.Core;
using RSBot.Core.Client;
using RSBot.Core.Client.ReferenceObjects;
using RSBot.Core.Components;
using RSBot.Core.Components.Scripting;
using RSBot.Core.Event;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Party;
using RSBot.Core.Objects.Spawn;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RSBot.HolyWaterTemple;

/// <summary>
/// The Holy Water Temple run: the leader gathers the group at the gate and enters the floor,
/// the members follow him in. On the floor the steps of the floor script are walked and the
/// bosses met at its attack spots are fought through the Training botbase.
/// </summary>
static class HwtEngine
{
    /// <summary>
    /// Follow hysteresis in metres: a member starts following within Near (10) and lets go only
    /// beyond Far (70), so it does not toggle at one distance. GateGather (30) is how close a
    /// member must be at the gate to count.
    /// </summary>
    const double Near = 10, Far = 70, GateGather = 30;
    const ushort NoEntriesLeft = 7207;
    static readonly TimeSpan FightLimit = TimeSpan.FromMinutes(10);

    static readonly object _lock = new();
    static CancellationTokenSource _cts;

    static bool _leaderRole;
    static string _leader = string.Empty;
    static int _floor = 1;
    static string _gateScript = string.Empty;
    static string _floorScript = string.Empty;
    static int _size = 8;
    static int _waitSeconds;
    static int _resWaitSeconds = 60;
    static bool _resScroll;
    static double _flowerRange = 20;

    static string _state = "Idle";
    static bool _inside, _entered, _finished, _noRights;
    static string _message = string.Empty;

    // last teleport refusal code
    static volatile int _refusal = -1;

    // after a reflecting skill of the Sphinx the fight pauses for the given time
    static DateTime _pauseUntil = DateTime.MinValue;

    // the Training settings (fight area and the like) the run overrides, saved once and put
    // back when the job ends
    static (ushort, float, float, float, int)? _savedArea;
    static bool? _savedFollowAttack;

    // trace lines for the status report
    static volatile bool _debug;
    static readonly ConcurrentQueue<string> _debugLines = new();

    public static void Initialize()
    {
    }

    /// <summary>
    /// Starts the job. Arguments: floor=1..3, role=leader|member, leader=name,
    /// gate=script for the way to the gate, script=this floor's script, size=group size (leader),
    /// wait=seconds to wait for the group once at the gate, reswait=seconds to wait for a
    /// resurrection, resscroll=1 to use a resurrection scroll, flowerrange=boss range for the
    /// summon flowers, debug=1 for the trace.
    /// </summary>
    public static string Start(string argument)
    {
        // A missing or out-of-range floor is rejected before the lock, so a running job is left
        // untouched.
        var parameters = Core.Components.AutomationHelpers.ParseArguments(argument);
        if (!parameters.TryGetValue("floor", out var floor) || !int.TryParse(floor, out var floorNumber) ||
            floorNumber is < 1 or > 3)
            return "invalid_argument";

        lock (_lock)
        {
            // Cancelling the old token makes the previous loop stop at its next token check or
            // delay; the new job gets its own source.
            _cts?.Cancel();

            _floor = floorNumber;
            // Any role other than exactly "member", or no role at all, means leader.
            _leaderRole = !parameters.TryGetValue("role", out var role) || role != "member";
            _leader = parameters.TryGetValue("leader", out var leader) ? leader.Trim() : string.Empty;
            _gateScript = parameters.TryGetValue("gate", out var gate) ? gate.Trim() : string.Empty;
            _floorScript = parameters.TryGetValue("script", out var script) ? script.Trim() : string.Empty;
            // Not given or not a number gives 8; otherwise clamped, e.g. size=12 becomes 8 and
            // size=0 becomes 1.
            _size = parameters.TryGetValue("size", out var size) && int.TryParse(size, out var sizeNumber)
                ? Math.Clamp(sizeNumber, 1, 8) : 8;
            // 0 or negative means no time limit: the leader then waits at the gate until the full
            // size is there.
            _waitSeconds = parameters.TryGetValue("wait", out var wait) && int.TryParse(wait, out var waitNumber)
                ? Math.Max(0, waitNumber) : 0;
            // At least 5 s, e.g. reswait=2 becomes 5; missing or unreadable gives 60.
            _resWaitSeconds = parameters.TryGetValue("reswait", out var resWait) &&
                              int.TryParse(resWait, out var resWaitNumber)
                ? Math.Max(5, resWaitNumber) : 60;
            _resScroll = parameters.TryGetValue("resscroll", out var resScroll) && resScroll == "1";
            _debug = parameters.TryGetValue("debug", out var debug) && debug == "1";
            // Parsed with the invariant culture, so "12.5" reads the same on every system locale;
            // clamped to 5..100, default 20.
            _flowerRange = parameters.TryGetValue("flowerrange", out var flowerRange) &&
                           double.TryParse(flowerRange, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var flowerRangeNumber)
                ? Math.Clamp(flowerRangeNumber, 5, 100) : 20;

            _message = string.Empty;
            // A code from an earlier job must not be read as a refusal for this one.
            _refusal = -1;
            _finished = _entered = _inside = _noRights = false;

            // The ??= inside keeps values saved by a job that was restarted without being ended,
            // so the overrides of that job are never taken as the originals.
            SaveTrainingSettings();
            // Turned back off in EndJob.
            ClientlessManager.FastReconnect = true;

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Task.Run(() => RunAsync(token), token);
        }

        LogNotify($"[HWT] {HwtData.FloorName(_floor)} floor started as {(_leaderRole ? "leader" : $"member of {_leader}")}");
        return null;
    }

    public static string Stop(string argument)
    {
        lock (_lock)
        {
            if (_cts == null)
                return null;

            _cts.Cancel();
            _cts = null;
        }

        EndJob("Idle");
        return null;
    }

    public static bool Active => _cts != null && !_cts.IsCancellationRequested;

    public static HwtStatus GetStatus()
    {
        // The spawn scan and the inventory count run before the lock, which is held only while the
        // fields are copied.
        var (boss, bossName) = _inside ? NearestBoss() : (0u, null);
        var flowers = FlowerCounts();
        lock (_lock)
        {
            return new HwtStatus
            {
                Boss = boss,
                BossName = bossName,
                Flowers = flowers,
                Active = _cts is { IsCancellationRequested: false },
                State = _state,
                Floor = _floor,
                Inside = _inside,
                Entered = _entered,
                Finished = _finished,
                NoRights = _noRights,
                Message = _message,
                Debug = TakeDebugLines()
            };
        }
    }

    /// <summary>
    /// Teleport refused: 7207 is the server's "no entries left" - the job ends.
    /// <c>code</c> is the error code the server sent.
    /// </summary>
    internal static void OnTeleportRefused(ushort code)
    {
        // Written from the packet side while EnterAsync reads it, hence volatile; ignored when no
        // job runs.
        if (_cts != null)
            _refusal = code;
    }

    /// <summary>
    /// Every skill cast on the floor: the Sphinx's reflecting skills pause the fight for
    /// their time.
    /// </summary>
    internal static void OnSkillCast(ushort skill)
    {
        // Only while a job runs and the character is on some floor; other skills are ignored.
        if (_cts == null || CurrentFloor() == 0 || !HwtData.SphinxReflect.TryGetValue(skill, out var seconds))
            return;

        // A later cast overrides the earlier pause end, even when it is shorter.
        _pauseUntil = DateTime.UtcNow.AddSeconds(seconds);
        LogNotify($"[HWT] the Sphinx reflects: no attack for {seconds} s");
    }

    /// <summary>
    /// The loop: out of the floor it walks to the gate, gathers the group (leader) or waits
    /// for the leader (member) and enters; on the floor it walks the floor's steps.
    /// </summary>
    static async Task RunAsync(CancellationToken token)
    {
        try
        {
            // the fight comes from the Training botbase (Area mode around the floor spot)
            if (Core.Kernel.Bot?.Botbase?.Name != "RSBot.Training")
            {
                Fail("the Training botbase must be chosen (it fights the bosses and follows the leader)");
                return;
            }

            if (HwtScript.Load(_floorScript, out var failure) is not { } floorSteps)
            {
                Fail(failure);
                return;
            }

            while (!token.IsCancellationRequested)
            {
                // Any of these missing pauses the job without ending it; it resumes on its own
                // once the game is back.
                if (!Game.Ready || Game.Player == null || Core.Kernel.Proxy?.IsConnectedToAgentserver != true)
                {
                    SetState("Waiting");
                    await Task.Delay(1000, token);
                    continue;
                }

                // Standing on the floor counts even when this job never entered it, e.g. a start
                // while already inside.
                if (CurrentFloor() == _floor)
                {
                    SetInside(true);
                    var done = await InsideAsync(floorSteps, token);
                    SetInside(false);

                    if (done)
                    {
                        _finished = true;
                        LogNotify($"[HWT] {HwtData.FloorName(_floor)} floor done");
                        EndJob("Done");
                        return;
                    }

                    continue;
                }

                // Once entered and now outside: the leader always ends the job. A member ends it
                // only when the leader is off the floor too; with the leader still inside, it goes
                // back through the gate.
                if (_entered && (_leaderRole || !LeaderInside()))
                {
                    // left the floor without finishing it: back to town
                    await BackToTownAsync(token);
                    EndJob("LeaderLost");
                    return;
                }

                // out of the floor: to the gate, then the group gathers there and enters together
                if (AtGate() || await ToGateAsync(token))
                {
                    // A null result means "not in yet", and the loop tries again.
                    if (await AtGateAsync(token) is { } failedResult)
                    {
                        EndJob(failedResult);
                        return;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>
    /// Out of the floor: walks the gate script to the Holy Water Temple gate. A dead character
    /// resurrects in town first.
    /// </summary>
    static async Task<bool> ToGateAsync(CancellationToken token)
    {
        SetState("ToGate");

        if (IsDead())
            await ResurrectInTownAsync(token);

        if (HwtScript.Load(_gateScript, out var failure) is not { } gateSteps)
        {
            SetMessage(failure);
            LogWarn($"[HWT] {failure}; tried again in a minute");
            // The job keeps running and waits a minute before retrying.
            await Task.Delay(60000, token);
            return false;
        }

        StopBotAndFollow();
        SetMessage("walking to the gate");

        // runs step by step and re-checks: once at the gate the move steps are skipped
        foreach (var step in gateSteps)
        {
            token.ThrowIfCancellationRequested();
            // Non-move steps still run when already at the gate.
            if (AtGate() && step.Command == "move")
                continue;

            await RunStepAsync(step, token, fight: false);
        }

        if (AtGate())
            return true;

        SetMessage("the gate script did not end at the gate in the Kings Valley");
        LogWarn("[HWT] the gate script did not end at the gate; tried again in a minute");
        await Task.Delay(60000, token);
        return false;
    }

    /// <summary>
    /// At the gate: the leader waits for the party (up to Size, until the wait time runs out)
    /// and then enters; a member waits for the leader to get onto the floor.
    /// Returns a failure code: NoRights (no entries left) or null.
    /// </summary>
    static async Task<string> AtGateAsync(CancellationToken token)
    {
        var waitStarted = DateTime.UtcNow;

        while (!token.IsCancellationRequested)
        {
            // Either case is left to RunAsync's loop to handle.
            if (!Game.Ready || CurrentFloor() == _floor)
                return null;

            if (_leaderRole)
            {
                var party = PartyHere();
                var elapsed = (int)(DateTime.UtcNow - waitStarted).TotalSeconds;
                // e.g. size 8, wait 120: in once 8 are there, or after 120 s with however many
                // came. With wait 0 only the full size lets the leader in.
                if (party >= _size || _waitSeconds > 0 && elapsed >= _waitSeconds)
                {
                    if (party < _size)
                        LogNotify($"[HWT] {party}/{_size} at the gate after {_waitSeconds} s: in with fewer");
                    return await EnterAsync(token);
                }

                SetState("WaitParty");
                SetMessage($"waiting for the party at the gate: {party}/{_size}" +
                           (_waitSeconds > 0 ? $", {Math.Max(0, _waitSeconds - elapsed)} s left" : string.Empty));
            }
            else
            {
                if (LeaderInside())
                    return await EnterAsync(token);

                SetState("AtGate");
                SetMessage($"waiting for {_leader} to enter");
            }

            // Checked once a second.
            await Task.Delay(1000, token);
        }

        return null;
    }

    /// <summary>
    /// Uses the gate's teleporter to the floor. Refusal 7207 means no entries left today:
    /// the job ends.
    /// </summary>
    static async Task<string> EnterAsync(CancellationToken token)
    {
        SetState("Entering");

        StopBotAndFollow();
        await DismountAsync(token);
        // Cleared right before the teleport, so only a refusal to this attempt is seen.
        _refusal = -1;
        SetMessage($"entering the {HwtData.FloorName(_floor)} floor");

        var entered = HwtScript.Execute(new HwtStep
        {
            Command = "teleport",
            Arguments = new[] { HwtData.EntranceGate, $"{HwtData.FloorTeleport(_floor)}" }
        });

        // 7207 ends the job; any other refusal is retried.
        if (_refusal == NoEntriesLeft)
        {
            _noRights = true;
            LogWarn($"[HWT] no entries left for the {HwtData.FloorName(_floor)} floor today");
            return "NoRights";
        }

        // Up to 30 s, polled every 500 ms.
        for (var waited = 0; waited < 30000 && CurrentFloor() != _floor; waited += 500)
            await Task.Delay(500, token);

        if (CurrentFloor() == _floor)
            return null;

        SetMessage(entered
            ? "the teleport did not bring the character in"
            : "the entry was refused" + (_refusal >= 0 ? $" (error 0x{_refusal:X4})" : string.Empty));
        LogWarn($"[HWT] {_message}; tried again in 10 s");
        await Task.Delay(10000, token);
        // null so AtGateAsync's caller loops and tries the entry again.
        return null;
    }

    /// <summary>
    /// On the floor. The leader walks the steps; a member follows the leader while he is close
    /// and walks the steps himself otherwise. Returns true when the floor is finished.
    /// </summary>
    static async Task<bool> InsideAsync(List<HwtStep> steps, CancellationToken token)
    {
        // _entered stays set for the whole job; RunAsync uses it to tell a lost floor from a first
        // entry.
        if (!_entered)
        {
            _entered = true;
            LogNotify($"[HWT] in the {HwtData.FloorName(_floor)} floor");
        }

        SetState("Inside");
        // Resumes from the move step nearest to the character, not from the script's start.
        var index = HwtScript.NearestMove(steps, Game.Player.Movement.Source);
        var following = false;

        try
        {
            while (!token.IsCancellationRequested && CurrentFloor() == _floor)
            {
                if (IsDead())
                {
                    if (following)
                    {
                        FollowLink.Stop?.Invoke(true);
                        following = false;
                    }

                    await WaitForResurrectionAsync(token);
                    // After a resurrection the character may stand elsewhere, so the step position
                    // is recomputed.
                    index = HwtScript.NearestMove(steps, Game.Player.Movement.Source);
                    continue;
                }

                if (!_leaderRole)
                {
                    if (!LeaderInside())
                    {
                        if (following)
                        {
                            FollowLink.Stop?.Invoke(true);
                            following = false;
                        }

                        // The leader still in the temple's region means the member walks the steps
                        // on its own; otherwise it leaves the floor loop.
                        if (!LeaderAtGateOrLater())
                            return false;
                    }
                    else
                    {
                        var distance = LeaderDistance();
                        if (distance > (following ? Far : Near))
                        {
                            // too far from the leader: the steps are walked on their own
                            if (following)
                            {
                                FollowLink.Stop?.Invoke(true);
                                following = false;
                                index = HwtScript.NearestMove(steps, Game.Player.Movement.Source);
                            }
                        }
                        else
                        {
                            // near the leader: follow him
                            UpdateFollowAttack();
                            // A follow is not started during the Sphinx's pause; the bot is
                            // stopped first because the follow takes over the walking.
                            if (!following && DateTime.UtcNow >= _pauseUntil)
                            {
                                Core.Kernel.Bot?.Stop();
                                // Start returns null on success; any other value is a failure and
                                // the member keeps trying every 500 ms.
                                following = FollowLink.Start?.Invoke(_leader, true) == null;
                                if (following)
                                    SetMessage($"following {_leader}");
                            }

                            await Task.Delay(500, token);
                            // While following, the step position tracks the character so the own
                            // walk can pick up from there.
                            index = HwtScript.NearestMove(steps, Game.Player.Movement.Source);
                            continue;
                        }
                    }
                }

                // With the steps used up, the floor counts as done only once the character is off
                // it.
                if (index >= steps.Count)
                    return CurrentFloor() != _floor;

                var step = steps[index++];
                if (step.Command != "move")
                    Trace($"[HWT] step {index}/{steps.Count}: {step}");
                await RunStepAsync(step, token, fight: true);

                // a teleport step moved the character: let the new state settle
                if (step.Command == "teleport")
                {
                    // Up to 20 s for the floor to change; leaving the floor through a teleport
                    // step counts as done.
                    for (var waited = 0; waited < 20000 && CurrentFloor() == _floor; waited += 500)
                        await Task.Delay(500, token);

                    if (CurrentFloor() != _floor)
                        return true;
                }
            }

            // The loop ended on cancellation or a floor change: done only when off the floor and
            // back at the gate.
            return CurrentFloor() != _floor && AtGate();
        }
        finally
        {
            // A follow started here is always stopped, also on cancellation or an exception.
            if (following)
                FollowLink.Stop?.Invoke(true);
        }
    }

    /// <summary>
    /// One script step: wait passes the time, attackarea fights only when <c>fight</c> is set,
    /// any other command runs through the script.
    /// </summary>
    static async Task RunStepAsync(HwtStep step, CancellationToken token, bool fight)
    {
        switch (step.Command)
        {
            case "wait":
                // The value is taken as milliseconds and capped at 120000, e.g. "wait 3000" pauses
                // 3 s; a negative value pauses 0.
                if (int.TryParse(step.Arguments.FirstOrDefault(), out var milliseconds))
                    await Task.Delay(Math.Clamp(milliseconds, 0, 120000), token);
                break;
            case "attackarea":
                // Fight steps are ignored on the way to the gate (fight: false).
                if (fight && int.TryParse(step.Arguments.FirstOrDefault(), out var radius))
                    await FightAsync(radius, token);
                break;
            default:
                // Execute blocks, so it runs on the thread pool to keep this loop awaitable and
                // cancellable.
                await Task.Run(() => HwtScript.Execute(step), token);
                break;
        }
    }

    /// <summary>
    /// Fights the bosses around the spot through the Training botbase until none is left, the
    /// character leaves the floor or the time limit runs out.
    /// </summary>
    static async Task FightAsync(int radius, CancellationToken token)
    {
        // The fight circle is fixed at the spot where the step began; bosses that walk out of it
        // end the fight.
        var center = Game.Player.Movement.Source;

        var (x, y) = Area.WorldOf(center);
        if (HwtData.IsNoFightRoom(x, y))
        {
            Trace("[HWT] attackarea in a room passed without fighting: skipped");
            return;
        }

        // No living boss in the circle: the step passes without touching the Training settings.
        if (!BossesAround(center, radius))
            return;

        SetMessage($"fighting the boss (radius {radius} m)");
        // Points the Training botbase's Area mode at this circle, radius clamped to 5..100.
        SetTrainingArea(center, radius);
        var started = DateTime.UtcNow;

        try
        {
            while (!token.IsCancellationRequested && CurrentFloor() == _floor && BossesAround(center, radius))
            {
                // After 10 minutes the step is given up and the script goes on, boss or not.
                if (DateTime.UtcNow - started > FightLimit)
                {
                    LogWarn($"[HWT] the boss at this point is still alive after {FightLimit.TotalMinutes:0} min; going on");
                    return;
                }

                if (IsDead())
                {
                    Core.Kernel.Bot?.Stop();
                    await WaitForResurrectionAsync(token);
                    continue;
                }

                // the Sphinx reflects: the fight holds off for those seconds
                if (DateTime.UtcNow < _pauseUntil)
                {
                    // The bot is stopped for the pause and restarted on the next poll after it
                    // ends.
                    if (Core.Kernel.Bot?.Running == true)
                        Core.Kernel.Bot.Stop();
                }
                else if (Core.Kernel.Bot?.Running != true)
                    Core.Kernel.Bot?.Start();

                await Task.Delay(500, token);
            }
        }
        finally
        {
            // The bot must not keep fighting or walking once the fight step ends, however it
            // ended.
            Core.Kernel.Bot?.Stop();
        }
    }

    static bool BossesAround(Position center, int radius)
    {
        return SpawnManager.TryGetEntities(
                   m => HwtData.IsBoss(m.Rarity) && m.State.LifeState != LifeState.Dead &&
                        m.Movement.Source.DistanceTo(center) <= radius,
                   out IEnumerable<SpawnedMonster> monsters) &&
               monsters.Any();
    }

    static bool IsDead() => Game.Player?.State?.LifeState == LifeState.Dead;

    /// <summary>
    /// The character died: waits for a resurrection. If no one revives it within
    /// _resWaitSeconds and resscroll is on, it uses its own resurrection scroll.
    /// </summary>
    static async Task WaitForResurrectionAsync(CancellationToken token)
    {
        SetState("Dead");
        SetMessage("dead: waiting for a resurrection");
        LogWarn("[HWT] died on the floor: waiting for a resurrection");

        var since = DateTime.UtcNow;
        var lastScroll = DateTime.MinValue;

        while (!token.IsCancellationRequested && IsDead())
        {
            // The scroll is tried only after the wait, then at most once every 30 s while still
            // dead, so a failed use is retried.
            if (_resScroll && DateTime.UtcNow - since >= TimeSpan.FromSeconds(_resWaitSeconds) &&
                DateTime.UtcNow - lastScroll >= TimeSpan.FromSeconds(30))
            {
                lastScroll = DateTime.UtcNow;
                LogNotify($"[HWT] no resurrection in {_resWaitSeconds} s: using a resurrection scroll");
                UseResurrectionScroll();
            }

            await Task.Delay(1000, token);
        }

        // Still dead here only on cancellation; the state then stays "Dead".
        if (!IsDead())
        {
            LogNotify("[HWT] resurrected");
            SetState("Inside");
        }
    }

    /// <summary>
    /// Uses a resurrection scroll from the known item names (HwtData.ResurrectionScrolls).
    /// </summary>
    public static string UseResurrectionScroll()
    {
        if (!IsDead())
            return "alive";

        // Takes the first inventory item whose code name is in the list.
        var scroll = Game.Player.Inventory.GetItem(
            i => HwtData.ResurrectionScrolls.Contains(i.Record.CodeName));
        if (scroll == null)
        {
            LogWarn("[HWT] no Instant Resurrection Scroll in the inventory");
            return "missing";
        }

        var name = scroll.Record.GetRealName();
        if (scroll.Use())
        {
            LogNotify($"[HWT] {name} used");
            return "used";
        }

        LogWarn($"[HWT] {name} could not be used");
        return "refused";
    }

    static async Task ResurrectInTownAsync(CancellationToken token)
    {
        LogWarn("[HWT] dead: resurrecting in town");
        await Core.Components.AutomationHelpers.ResurrectInTownAsync(token);
    }

    /// <summary>
    /// The floor was left without finishing it: resurrects in town when dead, otherwise uses a
    /// return scroll.
    /// </summary>
    static async Task BackToTownAsync(CancellationToken token)
    {
        SetState("LeaderLost");

        StopBotAndFollow();

        LogWarn("[HWT] the floor was left without its end (disconnect): back to town");

        if (IsDead())
        {
            await ResurrectInTownAsync(token);
            return;
        }

        // A failed return scroll is only logged; the job still ends as LeaderLost.
        if (!Game.Player.UseReturnScroll())
            LogWarn("[HWT] no return scroll could be used");
    }

    /// <summary>
    /// 1..3 on a HWT floor (HwtData), 0 elsewhere.
    /// </summary>
    static int CurrentFloor()
    {
        var player = Game.Player;
        // 0 also while the game is not ready, so every floor check fails during a reload.
        if (player == null || !Game.Ready)
            return 0;

        var (x, y) = Area.WorldOf(player.Movement.Source);
        return HwtData.FloorAt(x, y);
    }

    /// <summary>
    /// The gate teleporter (STORE_TOMB_GATE_IN) is within 40 m.
    /// </summary>
    static bool AtGate() => Game.Player != null && SpawnManager.TryGetEntity<SpawnedBionic>(
        e => e.Record?.CodeName == HwtData.EntranceGate && e.DistanceToPlayer < 40, out _);

    /// <summary>
    /// The leader's party member record.
    /// </summary>
    static PartyMember LeaderMember() =>
        Game.Party?.Members?.FirstOrDefault(m =>
            string.Equals(m.Name, _leader, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The leader's party position is on this job's floor.
    /// </summary>
    static bool LeaderInside()
    {
        var member = LeaderMember();
        if (member?.Position == null)
            return false;

        var (x, y) = Area.WorldOf(member.Position);
        return HwtData.FloorAt(x, y) == _floor;
    }

    /// <summary>
    /// The leader's party position is in the temple's region (19019).
    /// </summary>
    static bool LeaderAtGateOrLater()
    {
        var member = LeaderMember();
        // Region 19019 covers the gate too, so a leader waiting outside still counts.
        return member != null && member.Position.Region.Id == HwtData.GateRegion;
    }

    /// <summary>
    /// Distance to the leader when spawned; otherwise to his party position.
    /// </summary>
    static double LeaderDistance()
    {
        var member = LeaderMember();
        // No leader in the party gives an endless distance, so a member never follows.
        if (member == null)
            return double.MaxValue;

        // The spawned character gives the exact position; the party position is used only when it
        // is out of sight.
        if (member.Player is { } leader)
            return leader.Movement.Source.DistanceToPlayer();

        return member.Position.DistanceToPlayer();
    }

    /// <summary>
    /// The party members spawned within the gather distance, counting this character.
    /// </summary>
    static int PartyHere()
    {
        var me = Game.Player?.Name;
        var members = Game.Party?.Members;
        // No party counts as 1, so a leader with size 1 enters at once.
        if (members == null || members.Count == 0)
            return 1;

        var here = 1;
        foreach (var member in members)
        {
            if (string.Equals(member.Name, me, StringComparison.OrdinalIgnoreCase))
                continue;

            // Only members in sight and within 30 m count; members far away or not spawned do not.
            if (member.Player is { } spawned && spawned.Movement.Source.DistanceToPlayer() <= GateGather)
                here++;
        }

        return here;
    }

    /// <summary>
    /// The walking is neither the bot's job nor a follow's.
    /// </summary>
    static void StopBotAndFollow()
    {
        if (FollowLink.Target?.Invoke() != null)
            FollowLink.Stop?.Invoke(true);

        // The trace is stopped too, so none of the three keeps moving the character.
        GameTrace.Stop(true);

        if (Core.Kernel.Bot?.Running == true)
            Core.Kernel.Bot.Stop();
    }

    /// <summary>
    /// Gets off the vehicle through the script command "dismount".
    /// </summary>
    static async Task DismountAsync(CancellationToken token)
    {
        var dismount = ScriptManager.CommandHandlers?.FirstOrDefault(c => c.Name == "dismount");
        // Runs only when the command exists and the character is on a vehicle; the 1 s pause lets
        // the dismount finish before the teleport.
        if (dismount == null || Game.Player?.HasActiveVehicle != true)
            return;

        dismount.Execute(Array.Empty<string>());
        await Task.Delay(1000, token);
    }

    /// <summary>
    /// The Training settings the run overrides (fight area, follow attack), saved once per run
    /// and put back on Stop/finish.
    /// </summary>
    static void SaveTrainingSettings()
    {
        // Saved only while nothing is saved; RestoreTrainingSettings clears them, so the next job
        // saves afresh. Radius defaults to 50 when unset.
        _savedArea ??= (
            Core.PlayerConfig.Get<ushort>("RSBot.Area.Region"),
            Core.PlayerConfig.Get<float>("RSBot.Area.X"),
            Core.PlayerConfig.Get<float>("RSBot.Area.Y"),
            Core.PlayerConfig.Get<float>("RSBot.Area.Z"),
            Core.PlayerConfig.Get<int>("RSBot.Area.Radius", 50));
        _savedFollowAttack ??= Core.PlayerConfig.Get(FollowAttackKey, true);
    }

    static void RestoreTrainingSettings()
    {
        // Under the lock, so a loop still finishing its step can't set them again once they are
        // back (see SetTrainingArea and UpdateFollowAttack).
        lock (_lock)
        {
            if (_savedArea is (var region, var x, var y, var z, var radius))
            {
                Core.PlayerConfig.Set("RSBot.Area.Region", region);
                Core.PlayerConfig.Set("RSBot.Area.X", x);
                Core.PlayerConfig.Set("RSBot.Area.Y", y);
                Core.PlayerConfig.Set("RSBot.Area.Z", z);
                Core.PlayerConfig.Set("RSBot.Area.Radius", radius);
                // The event makes the botbase take up the restored area.
                EventManager.FireEvent("OnSetTrainingArea");

                _savedArea = null;
            }

            if (_savedFollowAttack is { } attack)
            {
                Core.PlayerConfig.Set(FollowAttackKey, attack);
                _savedFollowAttack = null;
            }
        }
    }

    /// <summary>
    /// The fight area is centered where the character stands.
    /// </summary>
    static void SetTrainingArea(Position center, int radius)
    {
        lock (_lock)
        {
            // Nothing saved means the job has ended and the user's area is back.
            if (_savedArea == null)
                return;

            Core.PlayerConfig.Set("RSBot.Area.Region", center.Region);
            Core.PlayerConfig.Set("RSBot.Area.X", center.XOffset);
            Core.PlayerConfig.Set("RSBot.Area.Y", center.YOffset);
            Core.PlayerConfig.Set("RSBot.Area.Z", center.ZOffset);
            Core.PlayerConfig.Set("RSBot.Area.Radius", Math.Clamp(radius, 5, 100));
            EventManager.FireEvent("OnSetTrainingArea");
        }
    }

    /// <summary>
    /// The Training follow attack is off in a room without a fight and during the Sphinx's
    /// pause; otherwise it is the saved setting.
    /// </summary>
    static void UpdateFollowAttack()
    {
        var (x, y) = Area.WorldOf(Game.Player.Movement.Source);
        // The saved setting is the upper bound: when it was off, following never attacks.
        var attack = !HwtData.IsNoFightRoom(x, y) &&
                     DateTime.UtcNow >= _pauseUntil && (_savedFollowAttack ?? true);

        // Written only on change, since this runs every 500 ms while following, and only while
        // the setting is saved, since an ended job has put the user's one back.
        lock (_lock)
            if (_savedFollowAttack != null && Core.PlayerConfig.Get(FollowAttackKey, true) != attack)
                Core.PlayerConfig.Set(FollowAttackKey, attack);
    }

    const string FollowAttackKey = "RSBot.Training.Follow.AttackInRange";

    /// <summary>
    /// The summon flower item codes: the regular ones and their event copies.
    /// </summary>
    static string FlowerCode(int number) => $"ITEM_ETC_SUMMON_FLOWER_0{number}";

    /// <summary>
    /// e.g. number 3 gives ITEM_EVENT_SUMMON_FLOWER_03; the single "0" prefix fits numbers 1..9.
    /// </summary>
    static string EventFlowerCode(int number) => $"ITEM_EVENT_SUMMON_FLOWER_0{number}";

    static InventoryItem FindFlower(int number) => Game.Player?.Inventory?.GetItem(
        i => i.Record.CodeName == FlowerCode(number) || i.Record.CodeName == EventFlowerCode(number));

    /// <summary>
    /// Uses the item at the character's position and waits for the server's answer.
    /// </summary>
    static bool UseFlowerHere(InventoryItem flower)
    {
        var here = Game.Player.Movement.Source;
        var use = new Packet(0x704C);
        // The field order of the request follows the client type: the item id is 4 bytes on
        // clients after Chinese and 2 bytes otherwise. The position goes X, Z, Y.
        use.WriteByte(flower.Slot);
        if (Game.ClientType > GameClientType.Chinese)
            use.WriteInt(flower.Record.Tid);
        else
            use.WriteUShort(flower.Record.Tid);
        use.WriteUShort((ushort)here.Region);
        use.WriteFloat(here.XOffset);
        use.WriteFloat(here.ZOffset);
        use.WriteFloat(here.YOffset);

        // An answer whose first byte is 1 counts as success, anything else as a failed condition.
        var wait = new AwaitCallback(
            response => response.ReadByte() == 1 ? AwaitCallbackResult.Success : AwaitCallbackResult.ConditionFailed,
            0xB04C);
        PacketManager.SendPacket(use, PacketDestination.Server, wait);
        // Blocks the calling thread up to 1.5 s.
        wait.AwaitResponse(1500);
        return wait.IsCompleted;
    }

    static int[] FlowerCounts()
    {
        // Index number - 1 holds flower number, so counts[0] is flower 1; all zeros without an
        // inventory.
        var counts = new int[5];
        var inventory = Game.Player?.Inventory;
        if (inventory == null)
            return counts;

        try
        {
            // both codes of each number count
            for (var number = 1; number <= 5; number++)
            {
                // The lambda captures this copy so each pass counts its own number.
                var current = number;
                counts[current - 1] = inventory.GetItems(i =>
                        i.Record.CodeName == FlowerCode(current) ||
                        i.Record.CodeName == EventFlowerCode(current))
                    .Sum(i => i.Amount);
            }
        }
        catch (InvalidOperationException)
        {
            // the collection changed mid-count (an item used, loot): the next poll counts again
        }

        return counts;
    }

    // The nearest living boss within the flower range; none there, the name is null.
    static (uint Unique, string Name) NearestBoss()
    {
        if (Game.Player == null)
            return (0, null);

        if (!SpawnManager.TryGetEntities(
                m => HwtData.IsBoss(m.Rarity) && m.State.LifeState != LifeState.Dead &&
                     m.DistanceToPlayer <= _flowerRange,
                out IEnumerable<SpawnedMonster> monsters))
            return (0, null);

        // Closest first; the unique id is 0 and the name null when none is in range.
        var nearest = monsters.OrderBy(m => m.DistanceToPlayer).FirstOrDefault();
        return nearest == null ? (0, null) : (nearest.UniqueId, nearest.Record?.GetRealName());
    }

    /// <summary>
    /// Uses the summon flowers given by number (comma separated) at the character's position.
    /// </summary>
    public static string UseFlowers(string argument)
    {
        var used = new List<int>();
        var failed = new List<int>();
        var missing = new List<int>();

        foreach (var token in (argument ?? string.Empty).Split(',',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Tokens that are not 1..5 are dropped without being listed in any of the three
            // results.
            if (!int.TryParse(token, out var number) || number is < 1 or > 5)
                continue;

            var flower = FindFlower(number);
            if (flower == null)
            {
                missing.Add(number);
                continue;
            }

            var name = flower.Record.GetRealName();
            // A dead character never uses a flower; it is listed as failed.
            if (!IsDead() && UseFlowerHere(flower))
            {
                used.Add(number);
                LogNotify($"[HWT] summon flower {number} used: {name}");
                // Blocks the caller 1.5 s between successful uses.
                Thread.Sleep(1500);
            }
            else
            {
                failed.Add(number);
                LogWarn($"[HWT] summon flower {number} ({name}) could not be used (cooldown?)");
            }
        }

        // e.g. "1,3" with flower 3 absent gives "used=1;failed=;missing=3".
        return $"used={string.Join(",", used)};failed={string.Join(",", failed)};missing={string.Join(",", missing)}";
    }

    static void EndJob(string state)
    {
        StopBotAndFollow();
        RestoreTrainingSettings();
        // The settings are restored before the token is cancelled, and this also runs when Stop
        // ends the job from outside the loop.
        ClientlessManager.FastReconnect = false;
        lock (_lock)
        {
            _state = state;
            _inside = false;
            _cts?.Cancel();
            // A null source makes Active false and Stop a no-op until the next Start.
            _cts = null;
        }
    }

    static void Fail(string reason)
    {
        SetMessage(reason);
        LogWarn($"[HWT] {reason}");
        EndJob("Failed");
    }

    static void SetState(string state)
    {
        lock (_lock)
            _state = state;
    }

    static void SetInside(bool inside)
    {
        lock (_lock)
            _inside = inside;
    }

    static void SetMessage(string message)
    {
        lock (_lock)
            _message = message ?? string.Empty;
    }

    static void Trace(string text)
    {
        if (!_debug || string.IsNullOrEmpty(text))
            return;

        _debugLines.Enqueue($"{DateTime.Now:HH:mm:ss.fff} {text}");
        // The queue is held to 300 lines, oldest dropped first.
        while (_debugLines.Count > 300 && _debugLines.TryDequeue(out _))
        {
        }
    }

    static string[] TakeDebugLines()
    {
        // null rather than an empty array when there is nothing new.
        if (_debugLines.IsEmpty)
            return null;

        var lines = new List<string>();
        // At most 100 lines per status poll; the rest wait for the next poll.
        while (lines.Count < 100 && _debugLines.TryDequeue(out var line))
            lines.Add(line);

        return lines.ToArray();
    }

    static void LogNotify(string text)
    {
        Log.Notify(text);
        Trace(text);
    }

    static void LogWarn(string text)
    {
        Log.Warn(text);
        Trace("WARN " + text);
    }
}
