using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Protocol;
using RSBot.Core;

namespace CalviVik.Manager.Services;

/// <summary>
/// Starts, watches and commands the bots: one <see cref="BotInstance"/> per character, matched to
/// the pipe connections the bots open. Events reach their subscribers on the thread that built
/// the manager (the UI thread), because the coordinators and windows are not thread-safe.
/// </summary>
public sealed class BotManager
{
    private const string BotExe = "OneBot.exe";

    /// <summary>With LimitRestarts, more than this many exits within <see cref="RestartWindow"/> turn the bot red.</summary>
    private const int MaxRestarts = 3;
    private static readonly TimeSpan RestartWindow = TimeSpan.FromMinutes(2);

    /// <summary>Pause before a closed bot is opened again, so a bot that dies at once does not spin.</summary>
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(2);

    /// <summary>How long the polite "shutdown" may take before the process is killed.</summary>
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A follower reports no trace target while it loads after a teleport; its last one still
    /// counts this long for the leader's events.
    /// </summary>
    private static readonly TimeSpan TraceTargetKept = TimeSpan.FromMinutes(1);

    /// <summary>The bot re-reads its profile list on its own time; its list is ignored meanwhile.</summary>
    private static readonly TimeSpan ProfileListHold = TimeSpan.FromSeconds(10);

    /// <summary>Trace on login is tried this long, as the player may not be near yet.</summary>
    private static readonly TimeSpan TraceTrying = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan TraceRetry = TimeSpan.FromSeconds(10);

    private readonly ManagerConfig _config;
    private readonly Action _saveConfig;
    private readonly SynchronizationContext? _context;
    private readonly Dictionary<string, BotInstance> _instances = new();
    private readonly Timer _watchdog;

    /// <summary>
    /// Takes the UI thread's SynchronizationContext when built on it; without one, events are
    /// raised on the thread that caused them.
    /// </summary>
    public BotManager(ManagerConfig config, Action saveConfig)
    {
        _config = config;
        _saveConfig = saveConfig;
        _context = SynchronizationContext.Current;
        _watchdog = new Timer(_ => OnUi(CheckHung), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>Raised when an instance changes: status, connection, exit, watch flag.</summary>
    public event Action<BotInstance>? Changed;

    /// <summary>Every status a bot reports: instance, previous status, new status.</summary>
    public event Action<BotInstance, BotStatus?, BotStatus>? StatusUpdated;

    /// <summary>A bot process ended: instance, its last status, why it ended.</summary>
    public event Action<BotInstance, BotStatus?, BotExitKind>? BotExited;

    /// <summary>Texts for the user (started, closed, restarted, refused).</summary>
    public event Action<string>? Message;

    /// <summary>True while the manager closes; the bots stay open and nothing is started again.</summary>
    public bool ShuttingDown { get; private set; }

    /// <summary>The instance of a character, made on first use.</summary>
    public BotInstance Get(CharacterEntry entry)
    {
        if (!_instances.TryGetValue(entry.Id, out var instance))
            _instances[entry.Id] = instance = new BotInstance(entry);
        return instance;
    }

    /// <summary>The instance of an entry id, or null when it has none yet.</summary>
    public BotInstance? Find(string entryId) => _instances.GetValueOrDefault(entryId);

    /// <summary>Marks the manager as closing.</summary>
    public void Shutdown() => ShuttingDown = true;

    /// <summary>
    /// Takes over a connection from <see cref="PipeServer.Accepted"/>. It is called before the
    /// connection runs, so the handlers are in place for its first message.
    /// </summary>
    public void Accept(BotConnection connection)
    {
        connection.HelloReceived += c => OnUi(() => OnHello(c));
        connection.StatusReceived += (c, status) => OnUi(() => OnStatus(c, status));
        connection.EventReceived += (c, name, argument) => OnUi(() => OnEvent(c, name, argument));
        connection.Disconnected += c => OnUi(() => OnDisconnected(c));
    }

    /// <summary>Watches the bot and opens it unless it is already running or starting.</summary>
    /// <param name="byUser">A start by hand also forgets the earlier exits counted for LimitRestarts.</param>
    public async Task StartAsync(CharacterEntry entry, bool byUser = false)
    {
        var instance = Get(entry);
        instance.Watched = true;
        if (byUser)
            instance.RecentExits.Clear();
        Changed?.Invoke(instance);
        if (instance.IsRunning || instance.IsStarting)
            return;
        await LaunchAsync(instance, Loc.Format("Starting", entry.Nick));
    }

    /// <summary>The user pressed Start: the character may be started automatically again.</summary>
    public Task StartByUserAsync(CharacterEntry entry)
    {
        if (entry.StoppedByUser)
        {
            entry.StoppedByUser = false;
            _saveConfig();
        }

        return StartAsync(entry, true);
    }

    /// <summary>The user pressed Stop: the bot turns red and is not opened again; a running one stays open.</summary>
    public void StopByUser(CharacterEntry entry)
    {
        var instance = Get(entry);
        entry.StoppedByUser = true;
        instance.Watched = false;
        _saveConfig();
        Say(Loc.Format(instance.IsRunning ? "UnwatchedRunning" : "Unwatched", entry.Nick));
        Changed?.Invoke(instance);
    }

    /// <summary>Stops looking after the bot without marking it stopped by the user.</summary>
    public void Unwatch(CharacterEntry entry)
    {
        var instance = Get(entry);
        instance.Watched = false;
        Changed?.Invoke(instance);
    }

    /// <summary>Clears a stop by hand; true when there was one. The caller saves the config.</summary>
    public bool AllowAutomaticStart(CharacterEntry entry)
    {
        if (!entry.StoppedByUser)
            return false;
        entry.StoppedByUser = false;
        return true;
    }

    /// <summary>
    /// Closes the bot and its game client. A watched bot is opened again; callers that want it
    /// closed unwatch it first. <paramref name="byUser"/> only tells why it closed.
    /// </summary>
    public void Terminate(CharacterEntry entry, bool byUser = false)
    {
        var instance = Get(entry);
        if (!instance.IsRunning)
            return;
        if (byUser)
            instance.ExitByUser = true;
        else
            instance.ExitRequested = true;
        Say(Loc.Format("Terminated", entry.Nick));
        _ = CloseAsync(instance, force: false);
    }

    /// <summary>
    /// Closes the bot and opens it again, e.g. with a new start profile.
    /// </summary>
    /// <param name="force">Kill at once instead of asking the bot to shut down.</param>
    /// <param name="forceClient">Open it with the game client even if it is set to clientless.</param>
    public async Task RelaunchAsync(CharacterEntry entry, bool force = false, bool forceClient = false)
    {
        var instance = Get(entry);
        if (forceClient)
            instance.ForceClient = true;
        if (!instance.IsRunning)
        {
            if (!instance.IsStarting)
                await LaunchAsync(instance, Loc.Format("Starting", entry.Nick));
            return;
        }

        // The exit handler opens it again once the old process is gone.
        instance.RelaunchPending = true;
        await CloseAsync(instance, force);
    }

    /// <summary>The character's profiles changed on disk: a connected bot re-reads them.</summary>
    public void NotifyProfilesChanged(CharacterEntry entry)
    {
        var instance = Get(entry);
        instance.ProfileListHoldUntil = DateTime.UtcNow + ProfileListHold;
        instance.Connection?.Post("profiles.reload");
    }

    /// <summary>Sends a command; the result is the Loc key of the error, or null on success.</summary>
    public async Task<string?> SendAsync(CharacterEntry entry, string command, string? argument = null)
        => (await SendWithDataAsync(entry, command, argument)).Error;

    /// <summary>Sends a command; the error as a Loc key (null on success) and the data the bot answered.</summary>
    public async Task<(string? Error, string? Data)> SendWithDataAsync(CharacterEntry entry, string command, string? argument = null)
    {
        var instance = Get(entry);
        var connection = instance.Connection;
        if (connection is null)
            return (instance.IsRunning ? "Err_not_connected" : "Err_not_running", null);

        var result = await connection.SendCommandAsync(command, argument!);
        if (result is null)
            return ("Err_timeout", null);
        // The bot answers raw codes; the manager shows them under the key Err_ + code.
        return (result.Success ? null : "Err_" + (result.Error ?? "failed"), result.Data);
    }

    /// <summary>
    /// Opens <c>OneBot.exe</c> from the manager's folder with the managed variable set, as
    /// <c>OneBot.exe --profile PROFILE --character NICK --launch client|clientless|none</c>.
    /// </summary>
    private async Task LaunchAsync(BotInstance instance, string startText)
    {
        var entry = instance.Entry;
        var problem = GameFolders.LaunchProblem(entry);
        if (problem != null)
        {
            Say(problem);
            return;
        }

        var exe = Path.Combine(AppContext.BaseDirectory, BotExe);
        if (!File.Exists(exe))
        {
            Say(Loc.Format("BotExeMissing", exe));
            return;
        }

        // Two bots on one profile would overwrite each other's settings.
        foreach (var other in _instances.Values)
        {
            if (other != instance && other.IsRunning
                && string.Equals(other.BotProfile, entry.Profile, StringComparison.OrdinalIgnoreCase))
            {
                Say(Loc.Format("ProfileInUse", entry.Profile, other.Entry.Nick));
                return;
            }
        }

        var mode = instance.ForceClient ? LaunchMode.Client : entry.LaunchMode;
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            // The bot shares the manager's User and Profiles folders.
            WorkingDirectory = AppContext.BaseDirectory,
        };
        info.ArgumentList.Add("--profile");
        info.ArgumentList.Add(entry.Profile);
        info.ArgumentList.Add("--character");
        info.ArgumentList.Add(entry.Nick);
        info.ArgumentList.Add("--launch");
        info.ArgumentList.Add(mode.ToString().ToLowerInvariant());
        info.Environment[GameInstallations.ManagedVariable] = "1";

        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        process.Exited += (_, _) => OnUi(() => OnExited(instance, process));

        // Set before the start, so an exit that comes at once is taken as this process's.
        instance.Process = process;
        instance.BotProfile = entry.Profile;
        // A new process starts without the old one's status, so its first status has no previous.
        instance.Status = null!;
        instance.SeenOutOfGame = false;
        instance.HidePending = entry.HideBot;
        instance.ForceClient = false;
        instance.ExitRequested = instance.ExitByUser = instance.HangKilled = false;
        instance.HungProcess = null!;
        instance.IsStarting = true;
        Say(startText);
        Changed?.Invoke(instance);
        try
        {
            // File work and the process start stay off the UI thread.
            await Task.Run(() =>
            {
                GameFolders.Apply(_config, entry);
                process.Start();
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say(Loc.Format("InstallFileError", ex.Message));
        }
        catch (Win32Exception ex)
        {
            Say(entry.Nick + ": " + ex.Message);
        }
        finally
        {
            instance.IsStarting = false;
            Changed?.Invoke(instance);
        }
    }

    /// <summary>Asks the bot to shut down (it saves and closes its client), killing it when it does not.</summary>
    private static async Task CloseAsync(BotInstance instance, bool force)
    {
        var process = instance.Process;
        if (process is null)
            return;
        if (!force && instance.Connection is { } connection)
        {
            connection.Post("shutdown");
            using var wait = new CancellationTokenSource(CloseWait);
            try
            {
                await process.WaitForExitAsync(wait.Token);
                return;
            }
            catch (OperationCanceledException)
            {
            }
        }

        Kill(process);
    }

    private static void Kill(Process process)
    {
        try
        {
            // The tree holds the game client the bot started.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
        }
    }

    private void OnExited(BotInstance instance, Process process)
    {
        if (instance.Process != process)
            return;

        var entry = instance.Entry;
        var kind = instance.ExitByUser ? BotExitKind.ByUser
            : instance.ExitRequested || instance.RelaunchPending ? BotExitKind.Requested
            : instance.HangKilled ? BotExitKind.Hung
            : BotExitKind.Unexpected;
        instance.ExitByUser = instance.ExitRequested = instance.HangKilled = false;
        instance.HungProcess = null!;
        int? code = null;
        try
        {
            code = process.ExitCode;
        }
        catch (InvalidOperationException)
        {
            // A bot taken over after a manager restart is no child; its exit code is unknown.
        }

        BotExited?.Invoke(instance, instance.Status, kind);

        if (instance.RelaunchPending)
        {
            instance.RelaunchPending = false;
            if (!ShuttingDown)
                _ = RestartAsync(instance, Loc.Format("Starting", entry.Nick), relaunch: true);
        }
        else if (ShuttingDown)
        {
        }
        else if (!instance.Watched || entry.StoppedByUser)
        {
            Say(Loc.Format("Exited", entry.Nick));
        }
        else if (code == GameInstallations.MissingExitCode)
        {
            instance.Watched = false;
            Say(Loc.Format("InstallBotExit", entry.Nick));
        }
        else if (entry.LimitRestarts && TooManyExits(instance, kind))
        {
            instance.Watched = false;
            Say(Loc.Format("AutoRestartPaused", entry.Nick));
        }
        else
        {
            // A hung bot was announced when it was killed.
            _ = RestartAsync(instance, kind == BotExitKind.Hung ? null : Loc.Format("AutoRestarting", entry.Nick), relaunch: false);
        }

        Changed?.Invoke(instance);
    }

    /// <summary>Counts an exit the bot did not ask for; true when there were more than three in two minutes.</summary>
    private static bool TooManyExits(BotInstance instance, BotExitKind kind)
    {
        if (kind is not (BotExitKind.Unexpected or BotExitKind.Hung))
            return false;
        var now = DateTime.UtcNow;
        instance.RecentExits.RemoveAll(t => now - t > RestartWindow);
        instance.RecentExits.Add(now);
        return instance.RecentExits.Count > MaxRestarts;
    }

    private async Task RestartAsync(BotInstance instance, string? text, bool relaunch)
    {
        instance.RestartPending = true;
        Changed?.Invoke(instance);
        try
        {
            await Task.Delay(RestartDelay);
        }
        finally
        {
            instance.RestartPending = false;
        }

        // A relaunch opens it whatever Watched says; a plain restart only while it is still wanted.
        if (ShuttingDown || instance.IsRunning || instance.IsStarting
            || !relaunch && (!instance.Watched || instance.Entry.StoppedByUser))
        {
            Changed?.Invoke(instance);
            return;
        }

        await LaunchAsync(instance, text ?? Loc.Format("Starting", instance.Entry.Nick));
    }

    /// <summary>Kills a watched bot that stopped answering (unresponsive); its exit starts it again.</summary>
    private void CheckHung()
    {
        if (ShuttingDown)
            return;
        foreach (var instance in _instances.Values)
        {
            if (!instance.Watched || !instance.IsUnresponsive || !instance.IsRunning || instance.HangKilled
                || instance.ExitRequested || instance.ExitByUser || instance.RelaunchPending)
                continue;
            instance.HangKilled = true;
            instance.HungProcess = instance.Process;
            Say(Loc.Format("HungRestart", instance.Entry.Nick, (int)(DateTime.UtcNow - instance.LastStatusTime).TotalSeconds));
            Kill(instance.Process);
        }
    }

    /// <summary>
    /// Matches a bot to its character: by the process this manager started, else by profile and
    /// character (a bot left running while the manager was closed).
    /// </summary>
    private void OnHello(BotConnection connection)
    {
        BotInstance? found = null;
        foreach (var instance in _instances.Values)
        {
            if (instance.IsRunning && instance.Process.Id == connection.ProcessId)
            {
                found = instance;
                break;
            }
        }

        if (found == null)
        {
            var entry = _config.Characters.Find(e =>
                string.Equals(e.Profile, connection.Profile, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(connection.Character)
                    || string.Equals(e.Nick?.Trim(), connection.Character.Trim(), StringComparison.OrdinalIgnoreCase)));
            if (entry == null)
            {
                Say(Loc.Format("UnknownBot", connection.Profile ?? string.Empty));
                return;
            }

            found = Get(entry);
            if (found.IsRunning && found.Process.Id != connection.ProcessId)
            {
                Say(Loc.Format("ProfileInUse", connection.Profile ?? string.Empty, entry.Nick));
                return;
            }

            if (!found.IsRunning)
            {
                try
                {
                    var process = Process.GetProcessById(connection.ProcessId);
                    process.EnableRaisingEvents = true;
                    process.Exited += (_, _) => OnUi(() => OnExited(found, process));
                    found.Process = process;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
                {
                    // The process is already gone; its connection ends on its own.
                    return;
                }

                found.Status = null!;
                found.Watched = !entry.StoppedByUser;
            }
        }

        found.Connection = connection;
        found.BotProfile = connection.Profile ?? found.BotProfile;
        // A fresh connection counts as answering until its first status is due.
        found.LastStatusTime = DateTime.UtcNow;
        Changed?.Invoke(found);
    }

    private BotInstance? InstanceOf(BotConnection connection)
    {
        foreach (var instance in _instances.Values)
            if (instance.Connection == connection)
                return instance;
        return null;
    }

    private void OnStatus(BotConnection connection, BotStatus status)
    {
        var instance = InstanceOf(connection);
        if (instance == null)
            return;

        // The goodbye of a closing bot carries no state of the game.
        if (status.Closing)
        {
            if (status.StayClosed && instance.Watched)
            {
                instance.Watched = false;
                Changed?.Invoke(instance);
            }

            return;
        }

        var previous = instance.Status;
        instance.Status = status;
        instance.LastStatusTime = DateTime.UtcNow;

        if (!string.IsNullOrEmpty(status.TraceTarget))
        {
            instance.LastTraceTarget = status.TraceTarget;
            instance.LastTraceTargetTime = DateTime.UtcNow;
        }
        else if (status.InGame)
        {
            instance.LastTraceTarget = null!;
        }

        FollowBot(instance, status);
        LoginActions(instance, status);

        StatusUpdated?.Invoke(instance, previous, status);
        Changed?.Invoke(instance);
    }

    /// <summary>Keeps the entry in step with what was changed in the bot itself.</summary>
    private void FollowBot(BotInstance instance, BotStatus status)
    {
        var entry = instance.Entry;
        var save = false;
        if (!string.IsNullOrEmpty(status.Profile)
            && !string.Equals(status.Profile, instance.BotProfile, StringComparison.OrdinalIgnoreCase))
        {
            instance.BotProfile = status.Profile;
            if (!string.Equals(status.Profile, entry.Profile, StringComparison.OrdinalIgnoreCase))
            {
                entry.Profile = status.Profile;
                save = true;
                Say(Loc.Format("ProfileSwitchedInBot", entry.Nick, status.Profile));
            }
        }

        if (status.Builds is { } builds && (entry.Builds is null || !builds.AsSpan().SequenceEqual(entry.Builds)))
        {
            entry.Builds = builds;
            save = true;
        }

        if (status.Profiles is { Length: > 0 } profiles && DateTime.UtcNow >= instance.ProfileListHoldUntil
            && !profiles.AsSpan().SequenceEqual(entry.Profiles.ToArray()))
        {
            entry.Profiles = new List<string>(profiles);
            save = true;
        }

        if (save)
            _saveConfig();
    }

    /// <summary>
    /// The entry's own actions: hide the bot window once it has one, and on entering the game
    /// go clientless after its delay and trace its player.
    /// </summary>
    private void LoginActions(BotInstance instance, BotStatus status)
    {
        var entry = instance.Entry;
        if (instance.HidePending && status.HasWindow)
        {
            instance.HidePending = false;
            if (status.WindowVisible)
                instance.Connection.Post("window.hide");
        }

        if (!status.InGame)
        {
            instance.SeenOutOfGame = true;
            return;
        }

        if (!instance.SeenOutOfGame)
            return;
        instance.SeenOutOfGame = false;
        if (entry.GoClientless && !status.Clientless)
            _ = GoClientlessAsync(instance);
        if (entry.TraceOnLogin && !string.IsNullOrWhiteSpace(entry.TraceTarget))
            _ = TraceOnLoginAsync(instance);
    }

    private async Task GoClientlessAsync(BotInstance instance)
    {
        var connection = instance.Connection;
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, instance.Entry.GoClientlessDelay)));
        // Only the same session, still in game with its client.
        if (instance.Connection == connection && instance.Status is { InGame: true, Clientless: false })
            connection.Post("go.clientless");
    }

    private async Task TraceOnLoginAsync(BotInstance instance)
    {
        var connection = instance.Connection;
        var until = DateTime.UtcNow + TraceTrying;
        while (instance.Connection == connection && instance.Status is { InGame: true })
        {
            if (await SendAsync(instance.Entry, "trace.start", instance.Entry.TraceTarget.Trim()) == null
                || DateTime.UtcNow >= until)
                return;
            await Task.Delay(TraceRetry);
        }
    }

    /// <summary>A leader's scroll or teleport is passed on to the bots that trace it.</summary>
    private void OnEvent(BotConnection connection, string name, string argument)
    {
        var command = name switch
        {
            "returnscroll" => "trace.return",
            "returnscrollcancel" => "trace.return.cancel",
            "reversescroll" => "trace.reverse",
            "teleport" => "trace.teleport",
            _ => null,
        };
        if (command == null || string.IsNullOrEmpty(argument))
            return;

        var leader = argument.Split('\t')[0];
        var now = DateTime.UtcNow;
        foreach (var instance in _instances.Values)
        {
            if (instance.Connection is not { } follower || follower == connection)
                continue;
            var target = instance.Status?.TraceTarget;
            if (string.IsNullOrEmpty(target) && now - instance.LastTraceTargetTime < TraceTargetKept)
                target = instance.LastTraceTarget;
            if (string.Equals(target, leader, StringComparison.OrdinalIgnoreCase))
                follower.Post(command, argument);
        }
    }

    private void OnDisconnected(BotConnection connection)
    {
        var instance = InstanceOf(connection);
        connection.Dispose();
        if (instance == null)
            return;
        instance.Connection = null!;
        Changed?.Invoke(instance);
    }

    private void Say(string text) => Message?.Invoke(text);

    /// <summary>Runs on the UI thread when the manager was built on one.</summary>
    private void OnUi(Action action)
    {
        if (_context == null)
            action();
        else
            _context.Post(_ => action(), null);
    }
}
