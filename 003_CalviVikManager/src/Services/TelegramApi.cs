using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalviVik.Manager.Services;

// Tiny Telegram Bot API client over raw HTTPS (no SDK). One call attempt with no
// retries; the UI just retries on the user's click. Reason tokens (TgErr400, TgErr401... /
// TgErrTimeout / TgErrNet / TgErrOther:<status>) are passed through Loc by Describe.
public static class TelegramApi
{
    // Long-poll wait in seconds. The poll request timeout (below) must exceed this so
    // the server gets to answer within the wait instead of tripping the client first.
    public const int PollSeconds = 25;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Anchored for validation: the whole string must be the token, with 5+ digits, a colon, then
    /// 20+ of the allowed characters. The unanchored copy below finds a token inside longer text.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"^\d{5,}:[A-Za-z0-9_-]{20,}$");
    private static readonly Regex TokenInText = new(@"\d{5,}:[A-Za-z0-9_-]{20,}");
    private static readonly HttpClient PollHttp = new() { Timeout = TimeSpan.FromSeconds(45) };

    public static bool IsValidToken(string token) => token != null && TokenPattern.IsMatch(token);

    public static string CleanToken(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        // Format characters such as zero-width marks can arrive with pasted text and would split
        // the pattern match.
        var noFormat = new string(input.Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).ToArray());
        var direct = TokenInText.Match(noFormat);
        // The raw text is tried first, so a token embedded in a sentence is not glued to
        // neighbouring words. Whitespace is removed only when that fails, to rejoin a token broken
        // across lines.
        if (direct.Success) return direct.Value;
        var stripped = new string(noFormat.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var m = TokenInText.Match(stripped);
        // With no match, the whitespace-free text is returned. It cannot satisfy the stricter
        // anchored pattern, so IsValidToken rejects it.
        return m.Success ? m.Value : stripped;
    }

    /// <summary>
    /// The Bot API address; the TELEGRAM_API_URL environment variable points it at another server
    /// (a local one for tests).
    /// </summary>
    private static string ApiAddress => Environment.GetEnvironmentVariable("TELEGRAM_API_URL") ?? "https://api.telegram.org";

    private static string Url(string token, string method) => $"{ApiAddress}/bot{token}/{method}";

    /// <summary>POSTs sendMessage. Returns (null, 0) on success, else (reason token, retryAfterSeconds).</summary>
    public static async Task<(string? Error, int RetryAfterSeconds)> SendMessageAsync(
        string token, long chatId, string text, CancellationToken cancel = default)
    {
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["chat_id"] = chatId.ToString(),
            ["text"] = text,
            ["disable_web_page_preview"] = "true"
        });
        var (status, body, netError) = await CallAsync(() => Http.PostAsync(Url(token, "sendMessage"), content, cancel));
        if (netError != null) return (netError, 0);
        if (status == HttpStatusCode.OK) return (null, 0);
        var retry = 0;
        if (status == HttpStatusCode.TooManyRequests && body.ValueKind == JsonValueKind.Object
            && body.TryGetProperty("parameters", out var p)
            && p.TryGetProperty("retry_after", out var ra) && ra.TryGetInt32(out var sec))
            retry = Math.Max(1, sec);
        return (Reason(status), retry);
    }

    /// <summary>GET getMe — proves the token is live. Returns the bot username, or null + reason.</summary>
    public static async Task<(string? Username, string? Error)> GetMeAsync(string token)
    {
        var (status, body, netError) = await CallAsync(() => Http.GetAsync(Url(token, "getMe")));
        if (netError != null) return (null, netError);
        if (status != HttpStatusCode.OK) return (null, Reason(status));
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("result", out var r) || r.ValueKind != JsonValueKind.Object)
            return (null, "TgErrOther");
        return (r.TryGetProperty("username", out var u) ? u.GetString() : null, null);
    }

    /// <summary>GETs getUpdates once. Returns (chatId, label, updateId, fromId, error); chatId 0 and error null = nothing found.</summary>
    public static async Task<(long ChatId, string? Label, long UpdateId, long FromId, string? Error)> FindChatAsync(string token)
    {
        // No offset, so nothing is confirmed here. Confirmation is left to ConfirmUpdatesAsync.
        var (status, body, netError) = await CallAsync(() => Http.GetAsync(Url(token, "getUpdates?timeout=0")));
        if (netError != null) return (0, null, 0, 0, netError);
        if (status != HttpStatusCode.OK) return (0, null, 0, 0, Reason(status));
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("result", out var result)
            || result.ValueKind != JsonValueKind.Array)
            return (0, null, 0, 0, "TgErrOther");

        // Scan from the most recent update backwards; only plain messages are considered.
        foreach (var upd in result.EnumerateArray().Reverse())
        {
            if (!upd.TryGetProperty("message", out var msg)) continue;
            var parsed = ParseChat(msg);
            if (parsed == null) continue;
            var (chatId, label, fromId) = parsed.Value;
            // 0 when update_id is missing or not an integer.
            var updateId = upd.TryGetProperty("update_id", out var uid) && uid.TryGetInt64(out var uidv) ? uidv : 0;
            return (chatId, label, updateId, fromId, null);
        }
        return (0, null, 0, 0, null);
    }

    public static (long ChatId, string Label, long FromId)? ParseChat(JsonElement message)
    {
        if (!message.TryGetProperty("chat", out var chat)) return null;
        if (!chat.TryGetProperty("id", out var id) || !id.TryGetInt64(out var chatId)) return null;
        var type = chat.TryGetProperty("type", out var tp) ? tp.GetString() ?? "" : "";
        var parts = new List<string>();
        if (chat.TryGetProperty("title", out var title)) parts.Add(title.GetString()!);
        if (chat.TryGetProperty("first_name", out var fn))
            parts.Add((fn.GetString() + " " + (chat.TryGetProperty("last_name", out var ln) ? ln.GetString() : "")).Trim());
        if (chat.TryGetProperty("username", out var un)) parts.Add("@" + un.GetString());
        // 0 when the message has no sender id.
        var fromId = message.TryGetProperty("from", out var fromEl) && fromEl.TryGetProperty("id", out var fid) && fid.TryGetInt64(out var fromVal) ? fromVal : 0L;
        // For example, a chat with title "Team", type "group" and id -100 gives "Team (group, ID
        // -100)".
        return (chatId, $"{string.Join(" ", parts)} ({type}, ID {chatId})", fromId);
    }

    /// <summary>
    /// getUpdates for the menu loop. Only the two types the menu reacts to are requested.
    /// Returns (updates, error).
    /// </summary>
    public static async Task<(List<JsonElement>? Updates, string? Error)> GetUpdatesAsync(
        string token, long offset, int timeout, CancellationToken cancel)
    {
        var allowed = Uri.EscapeDataString("[\"message\",\"callback_query\"]");
        var (status, body, netError) = await CallAsync(
            () => PollHttp.GetAsync(Url(token, $"getUpdates?offset={offset}&timeout={timeout}&allowed_updates={allowed}"), cancel));
        if (netError != null) return (null, netError);
        if (status != HttpStatusCode.OK) return (null, Reason(status));
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("result", out var result)
            || result.ValueKind != JsonValueKind.Array)
            return (null, "TgErrOther");
        return (result.EnumerateArray().ToList(), null);
    }

    /// <summary>POSTs sendMessage with a menu keyboard. Returns (messageId, null) or (0, reason).</summary>
    public static async Task<(long MessageId, string? Error)> SendMenuAsync(
        string token, long chatId, string text, IEnumerable<IEnumerable<(string Text, string Data)>>? keyboard)
    {
        var (status, body, netError) = await PostJsonAsync(token, "sendMessage", new Dictionary<string, object?>
        {
            ["chat_id"] = chatId,
            ["text"] = text,
            ["disable_web_page_preview"] = true,
            ["reply_markup"] = Keyboard(keyboard)
        });
        if (netError != null) return (0, netError);
        if (status != HttpStatusCode.OK) return (0, Reason(status));
        // A success response without a readable message_id yields (0, null), not an error.
        return (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("result", out var r)
            && r.TryGetProperty("message_id", out var mid) && mid.TryGetInt64(out var v) ? v : 0, null);
    }

    /// <summary>
    /// Rewrites an earlier menu message in place. "not modified" is not an error here:
    /// it just means our copy was already current.
    /// </summary>
    public static async Task<string?> EditMenuAsync(
        string token, long chatId, long messageId, string text, IEnumerable<IEnumerable<(string Text, string Data)>>? keyboard)
    {
        var (status, body, netError) = await PostJsonAsync(token, "editMessageText", new Dictionary<string, object?>
        {
            ["chat_id"] = chatId,
            ["message_id"] = messageId,
            ["text"] = text,
            ["disable_web_page_preview"] = true,
            ["reply_markup"] = Keyboard(keyboard)
        });
        if (netError != null) return netError;
        if (status == HttpStatusCode.OK) return null;
        // Checked whatever the status is, so any response whose description contains "not
        // modified" counts as success.
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("description", out var d)
            && (d.GetString() ?? "").Contains("not modified"))
            return null;
        return Reason(status);
    }

    /// <summary>answerCallbackQuery — without it the button spins until Telegram times it out.</summary>
    public static async Task AnswerCallbackAsync(string token, string callbackId, string? text = null)
    {
        var values = new Dictionary<string, object?> { ["callback_query_id"] = callbackId };
        if (!string.IsNullOrEmpty(text))
            values["text"] = text.Length > 190 ? text[..190] : text;
        // The result is ignored, so a failed answer is never reported to the caller.
        await PostJsonAsync(token, "answerCallbackQuery", values);
    }

    /// <summary>Registers the bot's command list so the chat shows a Menu button. True once Telegram took it.</summary>
    public static async Task<bool> SetCommandsAsync(string token, string menuDescription) =>
        await PostJsonAsync(token, "setMyCommands", new Dictionary<string, object?>
        {
            ["commands"] = new[] { new Dictionary<string, string> { ["command"] = "menu", ["description"] = menuDescription } }
        }) is (HttpStatusCode.OK, _, _);

    /// <summary>Buttons → the inline_keyboard shape Telegram expects, one button per row. Null = no buttons.</summary>
    private static object? Keyboard(IEnumerable<IEnumerable<(string Text, string Data)>>? rows)
    {
        // Null still produces an empty inline_keyboard, so reply_markup is always sent.
        rows ??= Enumerable.Empty<IEnumerable<(string Text, string Data)>>();
        // Caller rows are flattened, so every button gets its own row. For example, [[A,B],[C]]
        // becomes [[A],[B],[C]].
        return new { inline_keyboard = rows.SelectMany(row => row.Select(b => new[] { new { text = b.Text, callback_data = b.Data } })).ToArray() };
    }

    private static Task<(HttpStatusCode, JsonElement Body, string? NetError)> PostJsonAsync(
        string token, string method, Dictionary<string, object?> values)
    {
        // Values are typed object, so nested anonymous objects serialize by their runtime shape.
        // Names such as inline_keyboard stay exactly as written.
        var body = JsonSerializer.Serialize(values);
        return CallAsync(() => Http.PostAsync(Url(token, method),
            new StringContent(body, System.Text.Encoding.UTF8, "application/json")));
    }

    /// <summary>
    /// getUpdates (timeout=0) whose only purpose is confirming updates up to updateId —
    /// Telegram drops updates once an offset past them is requested.
    /// </summary>
    public static async Task ConfirmUpdatesAsync(string token, long updateId)
    {
        // Offset is one past the id. For example, updateId 100 sends offset=101, which drops
        // updates up to 100. The result is ignored.
        await CallAsync(() => Http.GetAsync(Url(token, $"getUpdates?timeout=0&offset={updateId + 1}")));
    }

    /// <summary>Sends via call and parses the JSON body. Network failures map to a net error token; HTTP error statuses still yield their body.</summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body, string? NetError)> CallAsync(
        Func<Task<HttpResponseMessage>> call)
    {
        // TaskCanceledException covers both the client timeout and caller cancellation. Network
        // failures return status 0, which never reaches Reason.
        try
        {
            using var response = await call().ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var body = default(JsonElement);
            // An unparsable body leaves a default element whose ValueKind is Undefined. Every
            // caller's ValueKind == Object test then fails without throwing. Clone lets the
            // element outlive the parsed document.
            try { body = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { }
            return (response.StatusCode, body, null);
        }
        catch (TaskCanceledException) { return (0, default, "TgErrTimeout"); }
        catch (HttpRequestException) { return (0, default, "TgErrNet"); }
    }

    /// <summary>
    /// 401 and 404 share one token, so the UI shows the same message for both. Any other status
    /// keeps its number, e.g. 502 becomes "TgErrOther:502".
    /// </summary>
    private static string Reason(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.NotFound => "TgErr401",
        HttpStatusCode.BadRequest => "TgErr400",
        HttpStatusCode.Forbidden => "TgErr403",
        HttpStatusCode.Conflict => "TgErr409",
        HttpStatusCode.TooManyRequests => "TgErr429",
        _ => "TgErrOther:" + (int)status
    };

    /// <summary>Ready-to-display text for a reason token or a ready TgErrOther:&lt;code&gt; string.</summary>
    public static string Describe(string? reason)
    {
        // The number after the prefix is passed as the format argument. A bare "TgErrOther" goes
        // to Get below.
        if (reason != null && reason.StartsWith("TgErrOther:", StringComparison.Ordinal))
            return Localization.Loc.Format("TgErrOther", reason["TgErrOther:".Length..]);
        // Null falls back to the generic message.
        return Localization.Loc.Get(reason ?? "TgErrOther");
    }
}
