/*
 * Turns text commands from an external manager connection into bot actions, and builds the status
 * snapshot that the manager polls. ExecuteWithData handles walking, scroll use, trace settings,
 * flower and resurrection-scroll use and the training area itself, and passes every other command
 * to ExecuteCore. When called from another thread and a main window exists, it marshals that call
 * onto the window's UI thread with Invoke. Commands return an error code, with null meaning
 * success, and some return a text payload as well. GetStatus gathers game, proxy, client and
 * plugin state, and CachedStats supplies character stats from the UI thread. Both settings
 * commands check every line before writing any value, then save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CalviVik.Manager.Protocol;
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Components.Command;
using RSBot.Core.Event;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Party;
using RSBot.Core.Objects.Spawn;
using RSBot.General;
using RSBot.General.Components;
using RSBot.BattleOfInfinity;
using RSBot.HolyWaterTemple;

namespace RSBot.ManagerLink;

/// <summary>
/// Bridges manager commands to the bot's own actions. Most commands run on the
/// UI thread of the bot's main window when one exists.
/// </summary>
internal static class BotController
{
    /// <summary>
    /// Cache for MainForm. Once a window is found it is kept even after it is disposed, so callers
    /// such as SetWindowVisible and CachedStats check IsDisposed themselves.
    /// </summary>
    private static Form _mainForm;
    /// <summary>
    /// Name of the player being traced. It is set when StartTrace or SendTraceRequest succeeds and
    /// cleared by trace.stop.
    /// </summary>
    private static string _traceTarget;
    // Client window is visible unless hideOnStartClient is set.
    private static bool _clientVisible = !GlobalConfig.Get<bool>("RSBot.General.HideOnStartClient");
    /// <summary>
    /// Player-config key for the default trace target. StartTrace falls back to it when no name is
    /// given, and TraceSettings reads and writes it as "Target".
    /// </summary>
    private const string TraceTargetKey = "RSBot.Trace.Target";
    private const string TraceWithBotKey = "RSBot.Trace.WithBot";

    // Follow options stored under RSBot.Training.Follow.<Key>; the rest map to
    // their own config keys.
    private static readonly (string Key, bool Default)[] TraceFollowOptions =
    {
        ("AttackInRange", true),
        ("KillAllFirst", false),
        ("Buffs", true),
        ("PartyBuffs", true),
        ("PickItems", true)
    };
    /// <summary>
    /// Each entry maps the setting name used in trace.settings text to its own config key, plus the
    /// default reported when the key is unset.
    /// </summary>
    private static readonly (string Key, string Config, bool Default)[] TraceExtraOptions =
    {
        ("ZerkWithLeader", "RSBot.Trace.ZerkWithLeader", false),
        ("ResLeaders", "RSBot.Trace.ResLeaders", false),
        ("ResNearby", "RSBot.Trace.ResNearby", false),
        ("ReviveScroll", "RSBot.Trace.ReviveScroll", false),
        ("TpWithLeader", "RSBot.Trace.TpWithLeader", false),
        ("Resume", "RSBot.Trace.Resume", true),
        ("ListenMaster", "RSBot.Party.Commands.ListenFromMaster", false),
        ("ListenList", "RSBot.Party.Commands.ListenOnlyList", false)
    };
    /// <summary>
    /// Informational version with everything from the first '+' removed, so "X+meta" reports "X".
    /// If that attribute is missing, the assembly version number is used. The value is null when
    /// there is no entry assembly.
    /// </summary>
    private static readonly string Version =
        Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?.Split('+')[0]
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

    /// <summary>
    /// Allow-list for config.set. Any line naming another key rejects the whole request.
    /// </summary>
    private static readonly string[] SettableKeys =
    {
        "RSBot.Game.ClientType", "RSBot.SilkroadDirectory", "RSBot.SilkroadExecutable",
        "RSBot.DivisionIndex", "RSBot.GatewayIndex", "RSBot.General.EnableAutomatedLogin",
        "RSBot.General.AutoLoginAccountUsername", "RSBot.General.UseReturnScroll",
        "RSBot.General.ReconnectOnDisconnect", "RSBot.General.HideOnStartClient",
        "RSBot.General.StartBot", "RSBot.Network.BindIp", "RSBot.Network.Proxy"
    };

    /// <summary>
    /// Finds the bot's main window by the full name of its type among the open forms. A null result
    /// is not cached, so the search repeats on each access until the window exists.
    /// </summary>
    private static Form MainForm =>
        _mainForm ??= Application.OpenForms.Cast<Form>()
            .FirstOrDefault(form => form.GetType().FullName == "RSBot.Views.Main");

    /// <summary>
    /// Same dispatch as ExecuteWithData, but the data payload is dropped and only the error code is
    /// returned.
    /// </summary>
    public static string Execute(string command, string argument) => ExecuteWithData(command, argument).Error;

    /// <summary>
    /// Returns (error, data), where a null error means success. Every case in the switch below runs
    /// on the caller's thread, except area.current, which switches to the UI thread itself.
    /// </summary>
    public static (string Error, string Data) ExecuteWithData(string command, string argument)
    {
        // Commands handled here run directly, without going through ExecuteCore.
        switch (command)
        {
            case "walk.to":
                return (WalkTo(argument), null);

            // Both walkers are stopped, so movement ends whichever one is active.
            case "walk.stop":
                PointWalk.Stop();
                ManualWalk.Stop();
                return (null, null);

            case "scroll.reverse.places":
                return ReverseScrollPlaces();

            case "scroll.return":
                return (UseReturnScroll(), null);

            case "scroll.reverse":
                return (UseReverseScroll(argument), null);

            case "trace.settings":
                return TraceSettings(argument);

            // HwtApi's result is sent as data, not as an error, so once the in-game check passes
            // the error is always null.
            case "hwt.flower":
                if (!Game.Ready || Game.Player is null)
                    return ("not_in_game", null);
                return (null, HwtApi.UseFlowers(argument));

            case "hwt.resscroll":
                if (!Game.Ready || Game.Player is null)
                    return ("not_in_game", null);
                return (null, HwtApi.UseResurrectionScroll());

            // This goes through Invoke on its own, not through ExecuteCore, because it returns a
            // data tuple and ExecuteCore only returns an error string.
            case "area.current":
                return MainForm is not null && MainForm.InvokeRequired
                    ? MainForm.Invoke(SetTrainingAreaHere)
                    : SetTrainingAreaHere();
        }

        // Invoke blocks the caller until ExecuteCore finishes on the UI thread. Without a window,
        // or when already on the UI thread, ExecuteCore runs directly below.
        if (MainForm is { InvokeRequired: true } form)
            return (form.Invoke(() => ExecuteCore(command, argument)), null);

        return (ExecuteCore(command, argument), null);
    }

    /// <summary>
    /// Expects exactly two numbers, parsed with the invariant culture. Comma, semicolon and space
    /// are all separators and empty pieces are dropped, so "6400.5, 1200" gives x=6400.5 and
    /// y=1200. "6400,5 1200" splits into three parts and is rejected as invalid_argument.
    /// </summary>
    private static string WalkTo(string argument)
    {
        var parts = (argument ?? string.Empty)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            return "invalid_argument";

        return PointWalk.Start(x, y);
    }

    /// <summary>
    /// Saves the player's current region and X/Y/Z offsets as the training area. It fires
    /// OnSetTrainingArea once the values are set, so handlers see the new area, then saves the
    /// config. The data is the world X,Y position rounded to whole units.
    /// </summary>
    private static (string Error, string Data) SetTrainingAreaHere()
    {
        if (!Game.Ready || Game.Player is null)
            return ("not_in_game", null);

        var position = Game.Player.Position;
        PlayerConfig.Set("RSBot.Area.Region", position.Region);
        PlayerConfig.Set("RSBot.Area.X", position.XOffset);
        PlayerConfig.Set("RSBot.Area.Y", position.YOffset);
        PlayerConfig.Set("RSBot.Area.Z", position.ZOffset);
        EventManager.FireEvent("OnSetTrainingArea");
        PlayerConfig.Save();
        return (null, $"{position.X:0}, {position.Y:0}");
    }

    /// <summary>
    /// Checks run in order: in game, scroll state, item present, then use. Any scroll state other
    /// than Unscrolling is reported as scroll_active.
    /// </summary>
    private static string UseReturnScroll()
    {
        if (!Game.Ready || Game.Player is null)
            return "not_in_game";
        if (Game.Player.State.ScrollState != ScrollState.Unscrolling)
            return "scroll_active";
        if (!Game.Player.HasReturnScroll())
            return "no_item";
        return Game.Player.UseReturnScroll() ? null : "failed";
    }

    /// <summary>
    /// First inventory item matching the type filter. Null when there is no player or no such item.
    /// </summary>
    private static InventoryItem ReverseScroll() =>
        Game.Player?.Inventory.GetItem(new TypeIdFilter(3, 3, 3, 3));

    /// <summary>
    /// The argument is "world" or "world:place", and the world must be 2, 3 or 7. Only world 7
    /// needs a place index, and the others pass -1. So "7:12" calls UseTo(7, 12), "3" calls
    /// UseTo(3, -1), and "7" or "4" return invalid_argument.
    /// </summary>
    private static string UseReverseScroll(string argument)
    {
        if (!Game.Ready || Game.Player is null)
            return "not_in_game";
        if (Game.Player.State.ScrollState != ScrollState.Unscrolling)
            return "scroll_active";
        var item = ReverseScroll();
        if (item is null)
            return "no_item";
        var parts = (argument ?? string.Empty).Split(':');
        if (!byte.TryParse(parts[0], out var world) || world is not (2 or 3 or 7))
            return "invalid_argument";
        var place = -1;
        if (world == 7 && (parts.Length < 2 || !int.TryParse(parts[1], out place)))
            return "invalid_argument";
        return item.UseTo(world, place) ? null : "failed";
    }

    /// <summary>
    /// Returns one line per optional teleport, each holding the ID, a tab, then the translated
    /// region name. The data is an empty string when reference data is missing or empty.
    /// </summary>
    private static (string Error, string Data) ReverseScrollPlaces()
    {
        var places = Game.ReferenceManager?.OptionalTeleports;
        if (places is null || places.Count == 0)
            return (null, string.Empty);
        return (null, string.Join("\n", places.Select(place =>
            $"{place.Value.ID}\t{Game.ReferenceManager.GetTranslation(place.Value.Region.ToString())}")));
    }

    /// <summary>
    /// Runs on the caller's thread, with no marshalling. Only the character stats are refreshed on
    /// the UI thread, through CachedStats.
    /// </summary>
    public static BotStatus GetStatus()
    {
        var player = Game.Player;
        var inGame = Game.Ready && player is not null;
        var form = MainForm;

        var clientRunning = ClientManager.IsRunning;
        var proxy = Kernel.Proxy;
        // The login queue position is only looked up while out of game. Outside a queue it is
        // null.
        var queue = inGame ? null : GeneralManager.QueuePosition;
        // Example: a poll in game with the agent link up sets the flag. A later poll out of game,
        // with the link still up and no queue, reports Loading=true and Connecting=false. Once the
        // link drops, the flag clears and the same out-of-game state is no longer reported as
        // loading.
        var agentLinked = proxy?.IsConnectedToAgentserver == true;
        // Loss of the agent link ends the previous session's in-game state.
        if (!agentLinked)
            _inGameThisConnection = false;
        else if (inGame)
            _inGameThisConnection = true;
        // Out of game while the agent link of an in-game session stays up:
        // report 'loading', not 'connecting'.
        var loading = !inGame && agentLinked && _inGameThisConnection && queue is null;

        // Connecting is true only when out of game and not loading, while the client runs, a queue
        // exists, or the proxy is at any gateway or agent stage. ArenaCoins is -1 out of game or
        // when counting fails. TraceTarget prefers the FollowLink delegate's non-null answer,
        // otherwise GameTrace.Target.
        return new BotStatus
        {
            Loading = loading,
            Connecting = !inGame && !loading &&
                (clientRunning || queue is not null ||
                 proxy?.IsConnectedToGatewayserver == true ||
                 proxy?.IsConnectedToAgentserver == true ||
                 proxy?.IsSwitchingToAgentserver == true),
            Queue = queue,
            Version = Version,
            Profile = ProfileManager.SelectedProfile,
            Profiles = ProfileManager.CurrentCharacter is null
                ? null
                : ProfileManager.GetProfilesOf(ProfileManager.CurrentCharacter),
            Stats = inGame ? CachedStats(player) : null,
            Character = inGame ? player.Name : null,
            InGame = inGame,
            Alive = inGame && player.State.LifeState != LifeState.Dead,
            Location = inGame ? GetLocation(player) : null,
            BotRunning = Kernel.Bot?.Running ?? false,
            BotStoppedByUser = Kernel.Bot?.StoppedByUser ?? false,
            Clientless = Game.Clientless,
            // Agent link = game server link.
            Connected = Kernel.Proxy?.IsConnectedToAgentserver ?? false,
            ArenaCoins = inGame ? CountArenaCoins(player) : -1,
            ClientRunning = clientRunning,
            GoClientRunning = ClientAttach.Running,
            ClientVisible = clientRunning && _clientVisible,
            HasWindow = form is not null,
            WindowVisible = form is not null && !form.IsDisposed && form.Visible,
            TraceTarget = inGame
                ? (FollowLink.Target?.Invoke() ?? GameTrace.Target)
                : null,
            Boi = BoiApi.GetStatus(),
            Hwt = HwtApi.GetStatus(),
            Styria = StyriaApi.GetStatus(),
            PartyMembers = inGame ? PartyNames() : null,
            Builds = inGame ? Builds() : null
        };
    }

    /// <summary>
    /// Runs on the UI thread whenever a main window exists and the call came from another thread.
    /// It returns null on success or an error code.
    /// </summary>
    private static string ExecuteCore(string command, string argument)
    {
        switch (command)
        {
            // Starting needs the player in game, but stopping does not, so bot.stop always reports
            // success.
            case "bot.start":
                if (!Game.Ready || Game.Player is null)
                    return "not_in_game";
                Kernel.Bot.Start();
                return null;

            case "bot.stop":
                Kernel.Bot.StopByUser();
                return null;

            case "window.show":
            case "window.hide":
                return SetWindowVisible(command == "window.show");

            // The visibility is remembered so that GetStatus can report ClientVisible without
            // asking the client.
            case "client.show":
            case "client.hide":
                if (!ClientManager.IsRunning)
                    return "client_not_running";
                _clientVisible = command == "client.show";
                ClientManager.SetVisible(_clientVisible);
                return null;

            // An already clientless session is reported before the client check, so both
            // conditions never yield client_not_running.
            case "go.clientless":
                if (Game.Clientless)
                    return "already_clientless";
                if (!ClientManager.IsRunning)
                    return "client_not_running";
                GeneralManager.GoClientless();
                return null;

            case "go.client":
                // Not connected: start the client through the CLI command; otherwise
                // go client through the attach flow, optionally reconnecting first
                // (argument "reconnect").
                if (!GeneralManager.IsConnected)
                {
                    // Without a connection, the client is started through the CLI command with no
                    // arguments, and success is reported without waiting for the result.
                    CLIManager.Execute("start-client", Array.Empty<string>());
                    return null;
                }

                // Only the exact argument "reconnect" chooses the reconnect path. Any other
                // argument, or none, runs the plain attach flow.
                if (argument == "reconnect")
                    return ClientAttach.ReconnectWithClient();

                return ClientAttach.Start();

            case "trace.start":
                return StartTrace(argument);

            // The TraceAssist helpers take the raw argument and answer true or false, which is
            // mapped to null or "failed".
            case "trace.teleport":
                return TraceAssist.FollowLeaderTeleport(argument) ? null : "failed";

            case "trace.return":
                return TraceAssist.FollowLeaderReturnScroll(argument)
                    ? null
                    : "failed";

            case "trace.return.cancel":
                return TraceAssist.FollowLeaderReturnScrollCancel(argument)
                    ? null
                    : "failed";

            case "trace.reverse":
                return TraceAssist.FollowLeaderReverseScroll(argument)
                    ? null
                    : "failed";

            // The stored target is cleared first, then tracing stops and the current skill action
            // is cancelled.
            case "trace.stop":
                _traceTarget = null;
                TraceControl.Stop();
                SkillManager.CancelAction(500);
                return null;

            case "config.set":
                return SetConfig(argument);

            case "accounts.reload":
                EventManager.FireEvent("OnAccountsFileChanged");
                return null;

            case "profile.switch":
                // Safety: if our list is outdated (profile created on another connection
                // while logged out), refresh before deciding.
                if (!ProfileManager.ProfileExists(argument ?? string.Empty))
                    ProfileManager.ReloadProfiles();
                if (!ProfileManager.ProfileExists(argument ?? string.Empty))
                    return "profile_not_found";
                // Switching to the profile that is already selected succeeds without doing
                // anything.
                if (argument == ProfileManager.SelectedProfile)
                    return null;
                // A profile that uses another client is refused rather than switched to.
                if (!ProfileSwitcher.UsesSameClient(argument))
                    return "profile_other_client";
                ProfileSwitcher.Switch(argument);
                return null;

            // OnProfileChanged fires whether or not a fallback switch happened. If the fallback
            // uses another client, the missing profile stays selected.
            case "profiles.reload":
                ProfileManager.ReloadProfiles();
                // A selected profile missing from the folder falls back to the fallback profile.
                if (!ProfileManager.ProfileExists(ProfileManager.SelectedProfile))
                {
                    var fallback = ProfileSwitcher.FallbackProfile();
                    if (ProfileSwitcher.UsesSameClient(fallback))
                        ProfileSwitcher.Switch(fallback);
                }
                EventManager.FireEvent("OnProfileChanged");
                return null;

            case "boi.start":
                if (!Game.Ready || Game.Player is null)
                    return "not_in_game";
                return BoiApi.Start(argument);

            case "boi.stop":
                return BoiApi.Stop(argument);

            case "hwt.start":
                if (!Game.Ready || Game.Player is null)
                    return "not_in_game";
                return HwtApi.Start(argument);

            case "hwt.stop":
                return HwtApi.Stop(argument);

            case "styria.start":
                return StyriaApi.Start(argument);

            case "styria.stop":
                return StyriaApi.Stop(argument);

            // Automation is checked before the bot, so automation_running wins when both are
            // active.
            case "jobsuit.off":
            case "jobsuit.on":
                if (AutomationLink.IsBusy)
                    return "automation_running";
                if (Kernel.Bot?.Running ?? false)
                    return "bot_running";
                return StyriaApi.JobSuit(command == "jobsuit.on");

            // Both configs are saved before the client is killed and the process exits, so pending
            // settings are written to disk.
            case "shutdown":
                GlobalConfig.Save();
                PlayerConfig.Save();
                ClientManager.Kill();
                Environment.Exit(0);
                return null;

            default:
                return "unknown_command";
        }
    }

    /// <summary>
    /// Returns no_window when there is no live main window. Showing also restores a minimized
    /// window and activates it, so it comes to the front.
    /// </summary>
    private static string SetWindowVisible(bool visible)
    {
        var form = MainForm;
        if (form is null || form.IsDisposed)
            return "no_window";

        if (!visible)
        {
            form.Hide();
            return null;
        }

        form.Show();
        if (form.WindowState == FormWindowState.Minimized)
            form.WindowState = FormWindowState.Normal;
        form.Activate();
        return null;
    }

    /// <summary>
    /// An empty or blank argument reads the settings and returns "Key=Value" lines. Otherwise each
    /// line of the argument is one "Key=Value" setting to write.
    /// </summary>
    private static (string Error, string Data) TraceSettings(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
        {
            var rows = new List<string>
            {
                $"Target={PlayerConfig.Get(TraceTargetKey, string.Empty)}",
                $"WithBot={PlayerConfig.Get(TraceWithBotKey, false)}"
            };
            foreach (var (key, defaultValue) in TraceFollowOptions)
                rows.Add($"{key}={PlayerConfig.Get($"RSBot.Training.Follow.{key}", defaultValue)}");
            // A stored distance outside 3..50 is reported clamped, for example 80 reads as 50.
            rows.Add($"Distance={Math.Clamp(PlayerConfig.Get("RSBot.Training.Follow.Distance", 10), 3, 50)}");
            rows.Add($"AttackMode={TraceOptions.AttackMode}");
            foreach (var (key, configKey, defaultValue) in TraceExtraOptions)
                rows.Add($"{key}={PlayerConfig.Get(configKey, defaultValue)}");
            rows.Add($"Leaders={string.Join(",", TraceOptions.Leaders)}");
            return (null, string.Join("\n", rows));
        }

        // Settings are collected first and written only after every line has passed. One bad line
        // returns an error and leaves all settings unchanged.
        var pending = new List<(string Key, string Value)>();
        string[] leaders = null;

        foreach (var line in argument.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // An index of zero or less rejects both a line with no '=' and a line with an empty
            // key.
            var separator = line.IndexOf('=');
            if (separator <= 0)
                return ("invalid_argument", null);

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim('\r').Trim();
            if (value.IndexOfAny(['{', '}']) >= 0)
                return ("invalid_argument", null);

            // A boolean key with a value that is not a bool falls through every branch to
            // invalid_setting, so "Buffs=yes" fails. "Distance=80" is stored as "50" and
            // "AttackMode=5" as "2". When a key repeats, its later line wins because pending is
            // applied in order.
            if (key == "Target")
                pending.Add((TraceTargetKey, value));
            else if (key == "WithBot" && bool.TryParse(value, out _))
                pending.Add((TraceWithBotKey, value));
            else if (TraceFollowOptions.Any(o => o.Key == key) && bool.TryParse(value, out _))
                pending.Add(($"RSBot.Training.Follow.{key}", value));
            else if (key == "Distance" && int.TryParse(value, out var distance))
                pending.Add(("RSBot.Training.Follow.Distance",
                    Math.Clamp(distance, 3, 50).ToString(CultureInfo.InvariantCulture)));
            else if (key == "AttackMode" && int.TryParse(value, out var attackMode))
                pending.Add(("RSBot.Training.Follow.AttackMode",
                    Math.Clamp(attackMode, 0, 2).ToString(CultureInfo.InvariantCulture)));
            else if (TraceExtraOptions.Any(o => o.Key == key) && bool.TryParse(value, out _))
                pending.Add((TraceExtraOptions.First(o => o.Key == key).Config, value));
            else if (key == "Leaders")
                leaders = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            else
                return ("invalid_setting", null);
        }

        foreach (var (key, value) in pending)
            PlayerConfig.Set(key, value);
        // The leader list is only written when a Leaders line was present.
        if (leaders is not null)
            PlayerConfig.SetArray("RSBot.Party.Commands.PlayersList", leaders);

        PlayerConfig.Save();
        return (null, null);
    }

    /// <summary>
    /// With a blank name, the saved Target setting is used and the name is trimmed. TraceControl
    /// errors are mapped to manager codes, so "bot_running" becomes "trace_bot_running" and any
    /// unlisted error becomes "failed".
    /// </summary>
    private static string StartTrace(string playerName)
    {
        if (!Game.Ready || Game.Player is null)
            return "not_in_game";

        if (string.IsNullOrWhiteSpace(playerName))
            playerName = PlayerConfig.Get(TraceTargetKey, string.Empty);
        if (string.IsNullOrWhiteSpace(playerName))
            return "missing_argument";

        var target = playerName.Trim();
        var error = TraceControl.Start(target);
        if (error is null)
        {
            // Only a successful start records the target, so a failed attempt keeps the previous
            // value.
            _traceTarget = target;
            return null;
        }

        return error switch
        {
            "not_in_game" => "not_in_game",
            "bot_running" => "trace_bot_running",
            "not_training" or "no_training" => "not_training",
            "not_found" => "player_not_found",
            _ => "failed"
        };
    }

    /// <summary>Exit the bot and the client, marking the bot to stay closed.</summary>
    public static void ExitStayClosed()
    {
        // StayClosed is set before the configs are saved, the client is killed and the process
        // exits.
        ManagerClient.StayClosed = true;
        GlobalConfig.Save();
        PlayerConfig.Save();
        ClientManager.Kill();
        Environment.Exit(0);
    }

    /// <summary>
    /// Looks up a spawned player by name, ignoring case, and sends the server a packet carrying
    /// that player's unique ID. The recorded target uses the spawned entity's own name spelling,
    /// not the argument's.
    /// </summary>
    private static string SendTraceRequest(string playerName)
    {
        if (!Game.Ready || Game.Player is null)
            return "not_in_game";

        if (string.IsNullOrWhiteSpace(playerName))
            return "missing_argument";

        var name = playerName.Trim();
        if (!SpawnManager.TryGetEntity(player =>
                string.Equals(player.Name, name, StringComparison.OrdinalIgnoreCase),
                out SpawnedPlayer target))
            return "player_not_found";

        var packet = new Packet(0x7074);
        packet.WriteByte(1);
        packet.WriteByte(3);
        packet.WriteByte(1);
        packet.WriteUInt(target.UniqueId);
        PacketManager.SendPacket(packet, PacketDestination.Server);

        _traceTarget = target.Name;
        return null;
    }

    /// <summary>
    /// Every line must be "key=value" with a key from SettableKeys. The value keeps its spaces and
    /// loses only a trailing '\r', unlike TraceSettings, which trims values. A line with no '='
    /// gets an empty key and fails as invalid_setting.
    /// </summary>
    private static string SetConfig(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
            return "missing_argument";

        var pending = new List<KeyValuePair<string, string>>();
        foreach (var line in argument.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf('=');
            var key = separator > 0 ? line[..separator].Trim() : string.Empty;
            var value = separator > 0 ? line[(separator + 1)..].Trim('\r') : string.Empty;

            if (!SettableKeys.Contains(key) || value.IndexOfAny(['{', '}']) >= 0)
                return "invalid_setting";

            // Values are collected first, so a rejected line leaves GlobalConfig unchanged. A
            // repeated key is applied twice and the last value wins.
            pending.Add(new KeyValuePair<string, string>(key, value));
        }

        foreach (var (key, value) in pending)
            GlobalConfig.Set(key, value);

        GlobalConfig.Save();
        return null;
    }

    /// <summary>
    /// Sum Arena Coin items across the normal inventory.
    /// </summary>
    private static int CountArenaCoins(Player player)
    {
        // An item counts when its code name contains ARENA_COIN or its real name is "Arena Coin",
        // ignoring case in both tests. Any exception returns -1, so a status can tell a failed
        // count from zero coins.
        try
        {
            var total = 0;
            foreach (var item in player.Inventory.GetNormalPartItems(i => i?.Record is not null))
            {
                var codeName = item.Record.CodeName ?? string.Empty;
                if (codeName.Contains("ARENA_COIN", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.Record.GetRealName(false), "Arena Coin", StringComparison.OrdinalIgnoreCase))
                    total += item.Amount;
            }
            return total;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    // Stats are read on the UI thread; a background status poll queues a refresh
    // there and returns the last snapshot.
    private static int _statsPending;
    /// <summary>
    /// The last stats snapshot. It is null until the first refresh completes, so the first
    /// background poll can report no stats.
    /// </summary>
    private static CharacterStats _lastStats;

    /// <summary>
    /// With no usable window, or when already on the UI thread, stats are read at once. Otherwise
    /// the Interlocked flag allows only one queued refresh at a time, and the caller gets the
    /// previous snapshot.
    /// </summary>
    private static CharacterStats CachedStats(Player player)
    {
        var form = MainForm;
        if (form is null || form.IsDisposed || !form.IsHandleCreated || !form.InvokeRequired)
            return _lastStats = GetStats(player);

        if (Interlocked.Exchange(ref _statsPending, 1) == 0)
        {
            try
            {
                // The queued refresh reads Game.Player again, not the captured player, because the
                // player may change before the UI thread runs it.
                form.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var current = Game.Player;
                        if (current is not null)
                            _lastStats = GetStats(current);
                    }
                    catch (Exception)
                    {
                        // Game state changed mid-read; keep the last snapshot.
                    }
                    finally
                    {
                        // The flag is reset in finally so that a failed read does not block future
                        // refreshes.
                        Interlocked.Exchange(ref _statsPending, 0);
                    }
                }));
            }
            catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException)
            {
                // If the window is disposed or has no handle by the time of BeginInvoke, the flag
                // is reset here, because the queued refresh will never run.
                Interlocked.Exchange(ref _statsPending, 0);
            }
        }

        return _lastStats;
    }

    /// <summary>
    /// Builds the stats from player fields, then the experience percentage, then the statistics
    /// plugin values.
    /// </summary>
    private static CharacterStats GetStats(Player player)
    {
        var stats = new CharacterStats
        {
            Server = Serverlist.Joining?.Name,
            Guild = string.IsNullOrWhiteSpace(player.GuildName) ? null : player.GuildName,
            JobName = player.JobInformation?.Name,
            Level = (int)player.Level,
            JobLevel = player.JobInformation?.Level ?? 0,
            Position = $"{player.Position.X:0}, {player.Position.Y:0}",
            SkillPoints = (long)player.SkillPoints,
            Gold = (long)player.Gold,
            Health = player.Health,
            MaxHealth = player.MaximumHealth,
            Mana = player.Mana,
            MaxMana = player.MaximumMana,
            PremiumUntil = player.PremiumUntil
        };

        try
        {
            // Example: Experience 250 with Exp_C 1000 for the level gives 25.0. A missing or zero
            // level total leaves the percentage null, which also avoids dividing by zero.
            var totalExperience = Game.ReferenceManager.GetRefLevel(player.Level)?.Exp_C ?? 0L;
            if (totalExperience > 0)
                stats.ExperiencePercent = Math.Round((double)player.Experience * 100 / totalExperience, 2);
        }
        catch
        {
            // Reference lookup unavailable; leave the value null.
        }

        ReadStatistics(stats);
        return stats;
    }

    // The statistics plugin lives in its own assembly and is read through reflection;
    // double values are rounded to two decimals, counters are kept as they are.
    private static Type _statisticsRegistry;

    /// <summary>
    /// The registry type is cached once found. While the statistics assembly is not loaded, the
    /// lookup returns null and is repeated on each call. Without a Calculators property nothing is
    /// read.
    /// </summary>
    private static void ReadStatistics(CharacterStats stats)
    {
        var registry = _statisticsRegistry
            ??= AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "RSBot.Statistics")
                ?.GetType("RSBot.Statistics.Stats.CalculatorRegistry");
        var calculators = registry?.GetProperty("Calculators",
            BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as System.Collections.IEnumerable;
        if (calculators is null)
            return;

        var valueOf = registry.GetMethod("ValueOf", BindingFlags.Public | BindingFlags.Static);

        // The static ValueOf(calculator) is preferred, with the calculator's own GetValue as the
        // fallback. A calculator whose read throws is skipped, and names not listed below are
        // ignored.
        foreach (var calculator in calculators)
        {
            var type = calculator.GetType();
            var name = type.GetProperty("Name")?.GetValue(calculator) as string;
            object value;
            try
            {
                value = valueOf is not null
                    ? valueOf.Invoke(null, new[] { calculator })
                    : type.GetMethod("GetValue")?.Invoke(calculator, null);
            }
            catch
            {
                continue;
            }

            switch (name)
            {
                case "EXPGained": stats.ExperienceGained = ToDouble(value); break;
                case "SPGained": stats.SkillPointsGained = ToLong(value); break;
                case "GoldGained": stats.GoldGained = ToLong(value); break;
                case "ItemsPicked": stats.Drops = ToLong(value); break;
                case "Kills": stats.Kills = ToLong(value); break;
                case "Deaths": stats.Deaths = ToLong(value); break;
                case "BottingTime": stats.BottingTime = value?.ToString(); break;
                case "EXPPerHour": stats.ExperiencePerHour = ToDouble(value); break;
                case "SPPerHour": stats.SkillPointsPerHour = ToDouble(value); break;
            }
        }
    }

    /// <summary>
    /// Converts with the invariant culture and rounds to two decimals, so 3.14159 becomes 3.14.
    /// Null input, or a value that cannot be converted, gives null rather than an exception.
    /// </summary>
    private static double? ToDouble(object value)
    {
        try { return value is null ? null : Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture), 2); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>
    /// Null input, or a value that cannot be converted or does not fit in a long, gives null.
    /// </summary>
    private static long? ToLong(object value)
    {
        try { return value is null ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>Weapon class codes of the learned masteries, highest level first.</summary>
    private static string[] Builds()
    {
        // Example: Spear at level 80, Blade at 60, an unmapped ID at 90 and Bow at 0 give
        // ["CH_Spear", "CH_Blade"]. Distinct keeps the first, highest-level occurrence of each
        // code.
        var masteries = Game.Player?.Skills?.Masteries;
        if (masteries is null)
            return null;

        return masteries.ToArray()
            .Where(m => m is not null && m.Level > 0 && WeaponClass(m.Id) is not null)
            .OrderByDescending(m => m.Level)
            .Select(m => WeaponClass(m.Id))
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// IDs not listed give null, which Builds uses to skip a mastery.
    /// </summary>
    internal static string WeaponClass(uint id) => id switch
    {
        257 => "CH_Blade",
        258 => "CH_Spear",
        259 => "CH_Bow",
        513 => "EU_Two_Hand_Sword",
        514 => "EU_Two_Hand_Staff",
        515 => "EU_Crossbow",
        516 => "EU_Dark_Staff",
        517 => "EU_Harp",
        518 => "EU_Cleric_Rod",
        _ => null
    };

    /// <summary>
    /// Returns member names, dropping empty ones. The result is null when there is no party, no
    /// members, or an error.
    /// </summary>
    private static string[] PartyNames()
    {
        try
        {
            var party = Game.Party;
            var members = party?.Members?.ToArray();
            if (members is null || members.Length == 0)
                return null;

            var leader = party.Leader?.Name;
            // OrderBy is stable, so everyone after the leader keeps the original member order. A
            // name matching the leader in any letter case is placed first.
            return members
                .Select(m => m.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                // Leader first so the manager shows him at the party top.
                .OrderBy(n => string.Equals(n, leader, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the real name of the region's code entry. When that is blank, it falls back to
    /// translating the region number as text. Any failure gives null.
    /// </summary>
    private static string GetLocation(Player player)
    {
        try
        {
            var region = player.Position.Region;
            var translationCode = Game.ReferenceManager.GetRefRegionCode((ushort)region)?.GetRealName();
            return string.IsNullOrWhiteSpace(translationCode)
                ? Game.ReferenceManager.GetTranslation(region.ToString())
                : translationCode;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Written only by GetStatus. It is true from the first in-game poll until a poll sees the
    /// agent link down.
    /// </summary>
    private static bool _inGameThisConnection;
}
