/*
 * Runs a background loop that offers a named pipe limited to the current Windows user and hands
 * each connected pipe to a new BotConnection. Start launches the loop without awaiting it.
 * Accepted is raised for each connection before its RunAsync is called, and Dispose cancels the
 * token that ends the loop.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace CalviVik.Manager.Services;

// Windows named pipe server. Each bot connects on its own.
public sealed class PipeServer : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    public event Action<BotConnection>? Accepted;

    public void Start() => _ = AcceptLoopAsync(_cts.Token);

    private async Task AcceptLoopAsync(CancellationToken token)
    {
        // Only this user may reach it.
        var security = new PipeSecurity();
        // Grants full control to the current user's SID, and no other access rule is added.
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));

        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            // Cancellation ends the loop. An IOException waits 200 ms and retries; that delay is
            // not cut short by cancellation, and the loop condition checks the token afterwards.
            try
            {
                // A new instance is created for each client, so several bots can stay connected at
                // once, up to the system limit. Zero buffer sizes leave the size to the system.
                pipe = NamedPipeServerStreamAcl.Create("OneBot.Manager.v1", PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                    0, 0, security);
                await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                var connection = new BotConnection(pipe);
                pipe = null; // BotConnection now owns it
                Accepted?.Invoke(connection);
                // RunAsync is not awaited, so the loop goes straight back to waiting for the next
                // client.
                connection.RunAsync();
            }
            catch (OperationCanceledException) { break; }
            catch (IOException) { await Task.Delay(200, CancellationToken.None).ConfigureAwait(false); }
            finally { pipe?.Dispose(); }
        }
    }

    /// <summary>
    /// Cancelling ends a pending WaitForConnectionAsync with OperationCanceledException, which
    /// breaks the loop.
    /// </summary>
    public void Dispose() { _cts.Cancel(); _cts.Dispose(); }
}
