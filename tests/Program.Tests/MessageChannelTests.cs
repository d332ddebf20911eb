/*
 * Checks MessageChannel over a real pair of connected named pipes. Forty concurrent writers must
 * each deliver one whole message that the reader decodes intact, including newlines, tabs and a
 * NaN double, and the reader gets null once the writer is gone. A pending read must end when its
 * token is cancelled. ConnectedPipesAsync supplies the two connected streams that each test wraps.
 */
using System.IO.Pipes;
using CalviVik.Manager.Protocol;

namespace Program.Tests;

public class MessageChannelTests
{
    [Fact]
    public async Task MessagesFromSeveralWritersArriveWholeAndTheEndReadsAsNull()
    {
        var (server, client) = await ConnectedPipesAsync();
        using var writer = new MessageChannel(client);
        using var reader = new MessageChannel(server);

        // Task.Run puts each WriteAsync on a pool thread, so the writes overlap and any
        // interleaved bytes would break a message apart.
        var writes = Enumerable.Range(0, 40).Select(i => Task.Run(() => writer.WriteAsync(new ManagerMessage
        {
            Type = "result",
            CommandId = i.ToString(),
            Argument = "a=1\nb\tc",
            Status = new BotStatus { Stats = new CharacterStats { ExperiencePerHour = double.NaN } },
        }, CancellationToken.None)));
        var reading = Task.Run(async () =>
        {
            var seen = new List<ManagerMessage>();
            while (await reader.ReadAsync(CancellationToken.None) is { } message)
                seen.Add(message);
            return seen;
        });
        await Task.WhenAll(writes);
        // Disposing the writer closes the client end, so the reader's loop gets null and returns
        // its list. This must happen before awaiting reading, or the await never ends.
        writer.Dispose();

        var received = await reading;
        Assert.Equal(40, received.Count);
        // Messages from different writers can arrive in any order, so the ids are sorted as
        // numbers before they are compared.
        Assert.Equal(Enumerable.Range(0, 40).Select(i => i.ToString()), received.Select(m => int.Parse(m.CommandId!)).Order().Select(i => i.ToString()));
        Assert.All(received, m => Assert.Equal("a=1\nb\tc", m.Argument));
        Assert.True(double.IsNaN(received[0].Status!.Stats!.ExperiencePerHour!.Value));
    }

    [Fact]
    public async Task CancellingEndsAPendingRead()
    {
        var (server, client) = await ConnectedPipesAsync();
        using var writer = new MessageChannel(client);
        using var reader = new MessageChannel(server);
        using var cts = new CancellationTokenSource(200);
        // Nothing is ever written, so only the 200 ms timeout of cts can end this read.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => reader.ReadAsync(cts.Token));
    }

    private static async Task<(Stream Server, Stream Client)> ConnectedPipesAsync()
    {
        var name = "ChannelTest." + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both sides wait at once: the server accepts while the client connects, with a 2000 ms
        // limit.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(2000));
        return (server, client);
    }
}
