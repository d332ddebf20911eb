/*
 * Checks TelegramApi against a local HttpListener that answers the way the Bot API does. LocalApi
 * picks a free port, points TELEGRAM_API_URL at it, records each request's path and body, and
 * answers by the method name at the end of the URL. One test follows a sent message and an update
 * poll through to the recorded requests. The other maps error statuses, a retry delay, a body that
 * is not JSON and a closed endpoint to the reason keys that TelegramApi returns.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalviVik.Manager.Services;

namespace Program.Tests;

/// <summary>TelegramApi against a Bot API endpoint on this machine (TELEGRAM_API_URL).</summary>
public class TelegramApiTests
{
    private const string Token = "123456:abcdefghijklmnopqrstuvwxyz";

    /// <summary>A local Bot API that answers each method with the given status and body.</summary>
    private sealed class LocalApi : IDisposable
    {
        private readonly HttpListener _listener = new();
        public List<(string Path, string Body)> Requests { get; } = new();

        public LocalApi(Func<string, (int Status, string Body)> answer)
        {
            // Binding to port 0 lets the system choose a free port, which is read and released so
            // HttpListener can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // TelegramApi sends its requests to the address in this process-wide variable, as the
            // recorded paths below show.
            Environment.SetEnvironmentVariable("TELEGRAM_API_URL", $"http://127.0.0.1:{port}");
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // Closing the listener in Dispose makes GetContextAsync throw, which ends this
                    // loop.
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    using (var reader = new StreamReader(context.Request.InputStream))
                        lock (Requests) Requests.Add((context.Request.Url!.PathAndQuery, reader.ReadToEnd()));
                    // The last path segment, such as sendMessage or getUpdates, selects the
                    // answer. AbsolutePath leaves out the query string, so getUpdates still
                    // matches.
                    var (status, body) = answer(context.Request.Url.AbsolutePath.Split('/')[^1]);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task SendsAMessageAndReadsUpdates()
    {
        using var api = new LocalApi(method => method == "sendMessage"
            ? (200, """{"ok":true,"result":{"message_id":5}}""")
            : (200, """{"ok":true,"result":[{"update_id":7,"message":{"chat":{"id":42,"type":"private","first_name":"Ann"},"from":{"id":9},"text":"/menu"}},{"update_id":8,"callback_query":{"id":"c1","data":"x"}}]}"""));

        // A successful send returns no reason and a retry delay of 0.
        Assert.Equal((null, 0), await TelegramApi.SendMessageAsync(Token, 42, "hello"));
        var (updates, error) = await TelegramApi.GetUpdatesAsync(Token, 5, 0, CancellationToken.None);

        Assert.Null(error);
        Assert.Equal(2, updates!.Count);
        // ParseChat returns the chat id, a label made of the first name, chat type and id, and the
        // sender id.
        Assert.Equal((42L, "Ann (private, ID 42)", 9L), TelegramApi.ParseChat(updates[0].GetProperty("message")));
        Assert.Equal($"/bot{Token}/sendMessage", api.Requests[0].Path);
        Assert.Contains("chat_id=42", api.Requests[0].Body);
        Assert.Contains("text=hello", api.Requests[0].Body);
        // The offset and timeout arguments, 5 and 0, travel in the query string.
        Assert.StartsWith($"/bot{Token}/getUpdates?offset=5&timeout=0", api.Requests[1].Path);
    }

    [Fact]
    public async Task FailuresComeBackAsReasons()
    {
        using (new LocalApi(method => method switch
        {
            "sendMessage" => (429, """{"ok":false,"parameters":{"retry_after":7}}"""),
            "getMe" => (401, """{"ok":false}"""),
            _ => (200, "not json"),
        }))
        {
            // A 429 answer passes on its retry_after of 7 seconds, while 401 and a body that is
            // not JSON map to their own keys with no result.
            Assert.Equal(("TgErr429", 7), await TelegramApi.SendMessageAsync(Token, 42, "hello"));
            Assert.Equal((null, "TgErr401"), await TelegramApi.GetMeAsync(Token));
            Assert.Equal((null, "TgErrOther"), await TelegramApi.GetUpdatesAsync(Token, 0, 0, CancellationToken.None));
        }

        // The endpoint is gone now.
        Assert.Equal(("TgErrNet", 0), await TelegramApi.SendMessageAsync(Token, 42, "hello"));
    }
}
