/*
 * Links a bot process to a manager over a local named pipe, but only when the environment marks
 * the process as managed. A background thread connects, sends a hello, then reads commands while a
 * parallel loop pushes a status message every second. Game events are forwarded as event messages
 * and chat lines are queued for the next status. Handlers reach the live connection only through
 * the shared _channel field, which is set after the hello and cleared when the session ends. Every
 * failure leads to a reconnect attempt three seconds later.
 */
using CalviVik.Manager.Protocol;
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Event;
using RSBot.Core.Network;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace RSBot.ManagerLink;

internal static class ManagerClient
{
    /// <summary>
    /// Milliseconds. A session that cannot reach the pipe within 2000 ms fails, and RunAsync
    /// retries after RetryDelay, so one failed attempt takes about five seconds.
    /// </summary>
    private const int ConnectTimeout = 2000;
    private const int RetryDelay = 3000;
    private const int StatusInterval = 1000;
    /// <summary>
    /// Caps both the chat queue and the number of lines one status message carries.
    /// </summary>
    private const int MaxChats = 100;

    /// <summary>
    /// 0 until Start has run once; Interlocked turns it into a one-time latch.
    /// </summary>
    private static int _started;
    private static volatile MessageChannel? _channel;
    /// <summary>
    /// Read only when the process exits, so the final closing status carries the latest value set
    /// by other code.
    /// </summary>
    public static volatile bool StayClosed;
    private static readonly ConcurrentQueue<ChatLine> Chats = new();

    public static void Start()
    {
        // Outside a managed launch the client subscribes to nothing and starts no thread.
        if (Environment.GetEnvironmentVariable("ONEBOT_MANAGED") != "1")
            return;
        // A second call sees 1 already stored and returns, so events are never subscribed twice.
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;

        EventManager.SubscribeEvent("OnChatForward", (Action<string, string, string>)OnChat);
        EventManager.SubscribeEvent("OnRequestTeleport", (Action<uint, string>)OnTeleport);
        EventManager.SubscribeEvent("OnUseReturnScroll", (Action)OnReturnScroll);
        EventManager.SubscribeEvent("OnUseReverseScroll", (Action<byte, int>)OnReverseScroll);
        EventManager.SubscribeEvent("OnTeleportStart", (Action)OnTeleportStart);
        EventManager.SubscribeEvent("OnClientPacketReceive", (Action<Packet>)OnClientPacket);
        // Lets the manager learn of a shutdown before the pipe drops.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => TellClosing();

        // A dedicated background thread blocks on the loop, so the link does not keep the process
        // alive at exit.
        new Thread(() => RunAsync().GetAwaiter().GetResult()) { IsBackground = true, Name = "ManagerLink" }.Start();
    }

    private static async Task RunAsync()
    {
        while (true)
        {
            try
            {
                await ConnectAndServeAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
            // The delay follows a clean disconnect as well as a failure.
            await Task.Delay(RetryDelay).ConfigureAwait(false);
        }
    }

    private static async Task ConnectAndServeAsync()
    {
        using var pipe = new NamedPipeClientStream(".", "OneBot.Manager.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
        // If no server answers in time this throws, and RunAsync catches it and retries.
        await pipe.ConnectAsync(ConnectTimeout).ConfigureAwait(false);

        using var channel = new MessageChannel(pipe);
        using var cts = new CancellationTokenSource();
        var token = cts.Token;

        await channel.WriteAsync(new ManagerMessage
        {
            Type = "hello",
            ProcessId = Environment.ProcessId,
            Profile = ProfileManager.SelectedProfile,
            Character = ProfileManager.SelectedCharacter
        }, token).ConfigureAwait(false);
        // Event handlers read _channel, so it is published only once the hello is written and
        // cleared before it is disposed.
        _channel = channel;

        // Started before the read loop so status flows while reading waits.
        var statusLoop = SendStatusLoopAsync(channel, token);
        try
        {
            while (true)
            {
                var message = await channel.ReadAsync(token).ConfigureAwait(false);
                // A null message ends the session and leads to cleanup and a reconnect.
                if (message == null)
                    break;
                // Commands are not awaited so a slow command does not stop reading; other message
                // types are ignored.
                if (message.Type == "command")
                    _ = HandleCommandAsync(channel, message, token);
            }
        }
        finally
        {
            // Clearing first stops event handlers from picking up a channel that is about to be
            // disposed.
            _channel = null;
            cts.Cancel();
            // The status loop ends with a cancellation exception, which is swallowed; it must
            // finish before the using blocks dispose the channel.
            try { await statusLoop.ConfigureAwait(false); } catch { }
        }
    }

    private static async Task SendStatusLoopAsync(MessageChannel channel, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await SendStatusAsync(channel, token).ConfigureAwait(false);
            // Sends once at once, then every StatusInterval; cancelling the token ends the wait
            // with an exception.
            await Task.Delay(StatusInterval, token).ConfigureAwait(false);
        }
    }

    private static Task SendStatusAsync(MessageChannel channel, CancellationToken token)
    {
        var status = BotController.GetStatus();
        // Each status drains the pending chat lines, so a line is sent once.
        status.Chats = TakeChats();
        return channel.WriteAsync(new ManagerMessage { Type = "status", Status = status }, token);
    }

    private static void TellClosing()
    {
        var channel = _channel;
        if (channel == null)
            return;
        try
        {
            // Waits at most 500 ms so exit is not held up by a stuck pipe; errors are ignored.
            channel.WriteAsync(new ManagerMessage
            {
                Type = "status",
                Status = new BotStatus { Closing = true, StayClosed = StayClosed }
            }, CancellationToken.None).Wait(TimeSpan.FromMilliseconds(500));
        }
        catch
        {
        }
    }

    private static long _returnScrollAt;

    /// <summary>The return scroll was used: the manager is told which character used it.</summary>
    private static void OnReturnScroll()
    {
        var channel = _channel;
        var name = Game.Player?.Name;
        if (channel == null || string.IsNullOrEmpty(name) || TraceControl.Active != null)
        {
            Log.Debug("[Trace] return scroll not told to the manager: " + (channel == null ? "no manager connection" : TraceControl.Active != null ? "this character traces " + TraceControl.Active : "no character"));
            return;
        }
        // Arms the cancellation window that OnClientPacket checks.
        Interlocked.Exchange(ref _returnScrollAt, Environment.TickCount64);
        SendEvent(channel, "returnscroll", name);
    }

    /// <summary>
    /// The return was cancelled after all. Only a scroll used within the last
    /// thirty seconds is reported to the manager.
    /// </summary>
    private static void OnClientPacket(Packet? packet)
    {
        if (packet == null || packet.Opcode != 0x705B)
            return;

        // Swapping in 0 consumes the stamp, so one scroll can be reported as cancelled at most
        // once.
        var pushedAt = Interlocked.Exchange(ref _returnScrollAt, 0);
        var channel = _channel;
        var name = Game.Player?.Name;
        // Example: scroll stamped at 10000 and packet at 35000 gives 25000, which is reported; a
        // packet at 45000 gives 35000 > 30000 and is dropped.
        if (pushedAt == 0 || Environment.TickCount64 - pushedAt > 30000 || channel == null || string.IsNullOrEmpty(name) || TraceControl.Active != null)
            return;

        Log.Notify("[Trace] The scroll was cancelled: the followers cancel theirs.");
        SendEvent(channel, "returnscrollcancel", name);
    }

    private static long _teleportStartAt;

    /// <summary>A teleport begins: the pending return scroll is no longer taken for a cancellation.</summary>
    private static void OnTeleportStart()
    {
        Interlocked.Exchange(ref _teleportStartAt, Environment.TickCount64);
        // A teleport that really happens means later packets of that opcode are not taken as a
        // cancelled scroll.
        Interlocked.Exchange(ref _returnScrollAt, 0);
    }

    private static void SendEvent(MessageChannel channel, string name, string argument)
    {
        // Runs on the thread pool without the session token; a write to a channel already closed
        // fails and is ignored.
        _ = Task.Run(async () =>
        {
            try { await channel.WriteAsync(new ManagerMessage { Type = "event", Command = name, Argument = argument }, CancellationToken.None).ConfigureAwait(false); }
            catch { }
        });
    }

    /// <summary>The reverse return scroll was used: the manager gets the character, the way and the place.</summary>
    private static void OnReverseScroll(byte way, int place)
    {
        var channel = _channel;
        var name = Game.Player?.Name;
        if (channel == null || string.IsNullOrEmpty(name) || TraceControl.Active != null)
            return;
        // Arms the same cancellation window as the normal return scroll.
        Interlocked.Exchange(ref _returnScrollAt, Environment.TickCount64);
        _ = Task.Run(async () =>
        {
            // Tab-separated, for example way 1 and place 5 give name, then 1, then 5.
            try { await channel.WriteAsync(new ManagerMessage { Type = "event", Command = "reversescroll", Argument = $"{name}\t{way}\t{place}" }, CancellationToken.None).ConfigureAwait(false); }
            catch { }
        });
    }

    /// <summary>A teleport gate was used: the manager gets the character, the gate's code name and the destination.</summary>
    private static void OnTeleport(uint destination, string gateCodeName)
    {
        var channel = _channel;
        var name = Game.Player?.Name;
        // Also skipped when the gate has no code name.
        if (channel == null || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(gateCodeName) || TraceControl.Active != null)
            return;

        _ = Task.Run(async () =>
        {
            try { await channel.WriteAsync(new ManagerMessage { Type = "event", Command = "teleport", Argument = $"{name}\t{gateCodeName}\t{destination}" }, CancellationToken.None).ConfigureAwait(false); }
            catch { }
        });
    }

    /// <summary>
    /// A chat line this client forwards. It only goes into the queue,
    /// and the status loop ships it.
    /// </summary>
    private static void OnChat(string kind, string sender, string text)
    {
        Chats.Enqueue(new ChatLine { Kind = kind, Sender = sender ?? string.Empty, Text = text ?? string.Empty });
        // With 101 lines queued, the oldest is dropped until 100 remain.
        while (Chats.Count > MaxChats && Chats.TryDequeue(out _)) { }
    }

    private static ChatLine[]? TakeChats()
    {
        // Returning null sends no chat field instead of an empty array.
        if (Chats.IsEmpty)
            return null;
        var items = new List<ChatLine>();
        // Lines beyond MaxChats stay queued for the next status.
        while (items.Count < MaxChats && Chats.TryDequeue(out var line))
            items.Add(line);
        return items.Count == 0 ? null : items.ToArray();
    }

    private static async Task HandleCommandAsync(MessageChannel channel, ManagerMessage command, CancellationToken token)
    {
        string? error;
        string? data = null;
        try
        {
            (error, data) = BotController.ExecuteWithData(command.Command, command.Argument);
        }
        catch (Exception ex)
        {
            Log.Debug("[ManagerLink] " + command.Command + " failed: " + ex.Message);
            // On an exception the reply says failed and carries no data.
            error = "failed";
        }

        try
        {
            await channel.WriteAsync(new ManagerMessage
            {
                Type = "result",
                CommandId = command.CommandId,
                Command = command.Command,
                Success = error == null,
                Error = error,
                Data = data
            }, token).ConfigureAwait(false);
            // A fresh status follows each result so the manager sees the effect at once; write
            // errors and cancellation are ignored.
            await SendStatusAsync(channel, token).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
