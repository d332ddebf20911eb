using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalviVik.Manager.Protocol;

/// <summary>
/// Messages over a byte stream, one JSON object a line. JSON escapes the newlines and tabs that
/// arguments carry, so a line break always ends a message.
/// </summary>
public sealed class MessageChannel : IDisposable
{
    // Statistics may be NaN or infinite; without this the write would throw and end the status loop.
    private static readonly JsonSerializerOptions Options = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    private readonly Stream _stream;
    private readonly StreamReader _reader;
    // The status loop, command results and events write at once; one frame at a time.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public MessageChannel(Stream stream)
    {
        _stream = stream;
        _reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
    }

    /// <summary>The next message, or null at the end of the stream.</summary>
    public async Task<ManagerMessage?> ReadAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var line = await _reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null)
                return null;
            if (line.Length > 0)
                return JsonSerializer.Deserialize<ManagerMessage>(line, Options);
        }
    }

    public async Task WriteAsync(ManagerMessage message, CancellationToken cancellationToken)
    {
        var frame = JsonSerializer.SerializeToUtf8Bytes(message, Options);
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await _stream.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Disposes the stream too.</summary>
    public void Dispose()
    {
        _reader.Dispose();
        _stream.Dispose();
    }
}
