/*
 * Wraps a MessageChannel over one stream. RunAsync is the read loop: it raises events for hello,
 * status and event messages, and hands each result message to the command waiting under the same
 * CommandId. SendCommandAsync registers a waiter under a fresh id, writes the command, and returns
 * the reply, or null on timeout, disconnection or a write error. When the loop ends, through a
 * null read, one of the listed errors or cancellation from Dispose, every waiter is canceled and
 * Disconnected is raised. Events are raised from the read loop itself, not on any UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CalviVik.Manager.Protocol;

namespace CalviVik.Manager.Services;

/// <summary>
/// The connection to a running RSBot: reads its messages and sends commands that get an answer.
/// </summary>
public sealed class BotConnection : IDisposable
{
    private readonly MessageChannel _channel;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ManagerMessage>> _pending = new();

    public int ProcessId { get; private set; }

    public string Profile { get; private set; }

    public string Character { get; private set; }

    public event Action<BotConnection> HelloReceived;

    public event Action<BotConnection, BotStatus> StatusReceived;

    public event Action<BotConnection> Disconnected;

    public event Action<BotConnection, string, string> EventReceived;

    public BotConnection(Stream stream)
    {
        _channel = new MessageChannel(stream);
    }

    public async Task RunAsync()
    {
        try
        {
            while (true)
            {
                // A null read ends the loop the same way a closed stream does.
                var msg = await _channel.ReadAsync(_cts.Token).ConfigureAwait(false);
                if (msg is null)
                {
                    break;
                }

                // Message types not listed here are ignored.
                switch (msg.Type)
                {
                    case "hello":
                        ProcessId = msg.ProcessId;
                        Profile = msg.Profile;
                        Character = msg.Character;
                        HelloReceived?.Invoke(this);
                        break;
                    case "status":
                        if (msg.Status is not null)
                        {
                            StatusReceived?.Invoke(this, msg.Status);
                        }

                        break;
                    case "event":
                        if (msg.Command is not null)
                        {
                            EventReceived?.Invoke(this, msg.Command, msg.Argument);
                        }

                        break;
                    case "result":
                        // A result whose id was already removed, for example after its timeout, is
                        // dropped.
                        if (msg.CommandId is not null && _pending.TryRemove(msg.CommandId, out var waiter))
                        {
                            waiter.TrySetResult(msg);
                        }

                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
            or ObjectDisposedException or JsonException)
        {
        }
        finally
        {
            foreach (var waiter in _pending.Values)
            {
                // A canceled waiter ends the WhenAny in SendCommandAsync at once, so callers get
                // null now instead of waiting out their timeout.
                waiter.TrySetCanceled();
            }

            Disconnected?.Invoke(this);
        }
    }

    public async Task<ManagerMessage> SendCommandAsync(string command, string argument, int timeoutMs = 10000)
    {
        var id = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so completing the waiter from the read loop never runs
        // the caller's code inline on the reading thread.
        var waiter = new TaskCompletionSource<ManagerMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write so that a fast reply cannot arrive before its waiter exists.
        _pending[id] = waiter;
        try
        {
            await _channel.WriteAsync(new ManagerMessage
            {
                Type = "command",
                CommandId = id,
                Command = command,
                Argument = argument,
            }, _cts.Token).ConfigureAwait(false);

            // Returns null when the delay wins or when the waiter was canceled by the read loop
            // ending.
            return await Task.WhenAny(waiter.Task, Task.Delay(timeoutMs)).ConfigureAwait(false) == waiter.Task
                && waiter.Task.IsCompletedSuccessfully ? waiter.Task.Result : null;
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            return null;
        }
        finally
        {
            // Runs on every exit path, so a reply that arrives late finds no waiter.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>Envia um comando sem aguardar resposta.</summary>
    public void Post(string command, string argument = null)
    {
        // The write is still awaited inside SendCommandAsync before the 1 ms wait begins, so the
        // command is sent and only the reply is discarded.
        _ = SendCommandAsync(command, argument, timeoutMs: 1);
    }

    public void Dispose()
    {
        // Cancels first so that a pending ReadAsync ends the loop, then disposes the channel.
        _cts.Cancel();
        _channel.Dispose();
        _cts.Dispose();
    }
}
