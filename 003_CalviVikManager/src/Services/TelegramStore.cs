using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalviVik.Manager.Services;

/// <summary>
/// Settings for reports to Telegram: chat, events and spam protection.
/// The bot key is kept by <see cref="TelegramStore"/>, not in the file with these settings.
/// </summary>
public sealed class TelegramConfig
{
  /// <summary>
  /// What the bot sends by default when an event is not set.
  /// </summary>
  public static readonly IReadOnlyDictionary<TelegramEvent, bool> Defaults = new Dictionary<TelegramEvent, bool>
  {
    [TelegramEvent.Disconnected] = true,
    [TelegramEvent.PlannedClose] = false,
    [TelegramEvent.Reconnected] = true,
    [TelegramEvent.StoppedSelf] = true,
    [TelegramEvent.StoppedUser] = false,
    [TelegramEvent.Death] = true,
    [TelegramEvent.DeathAutomation] = false,
    // Each automation has its own category.
    [TelegramEvent.BoiStarted] = true,
    [TelegramEvent.BoiRound] = true,
    [TelegramEvent.BoiFinished] = true,
    [TelegramEvent.BoiStopped] = true,
    [TelegramEvent.BoiError] = true,
    [TelegramEvent.BoiWarning] = true,
    [TelegramEvent.HwtStarted] = true,
    [TelegramEvent.HwtRound] = true,
    [TelegramEvent.HwtFinished] = true,
    [TelegramEvent.HwtStopped] = true,
    [TelegramEvent.HwtError] = true,
    [TelegramEvent.HwtWarning] = true,
    [TelegramEvent.StyStarted] = true,
    [TelegramEvent.StyRound] = true,
    [TelegramEvent.StyFinished] = true,
    [TelegramEvent.StyStopped] = true,
    [TelegramEvent.StyError] = true,
    [TelegramEvent.StyWarning] = true
  };

  public bool Enabled { get; set; }

  public long ChatId { get; set; }

  /// <summary>Chat title.</summary>
  public string ChatTitle { get; set; } = string.Empty;

  public int CooldownMinutes { get; set; }

  /// <summary>
  /// Holds only explicit settings; an event missing here falls back to Defaults in IsOn.
  /// </summary>
  public Dictionary<TelegramEvent, bool> Events { get; set; } = [];

  /// <summary>
  /// Characters whose chat events are forwarded.
  /// </summary>
  public List<string> ChatCharacters { get; set; } = [];

  /// <summary>
  /// Forward your own chat messages too.
  /// </summary>
  public bool ChatOwnMessages { get; set; }

  /// <summary>Commands from Telegram for the connected character.</summary>
  public bool RemoteControl { get; set; }

  /// <summary>User allowed to give commands. 0 means not set.</summary>
  public long AuthorizedUserId { get; set; }

  /// <summary>
  /// Who owns the control chat. Old configs stored only ChatId: in private messages
  /// that is the same as the user id.
  /// </summary>
  public long ControllerId => AuthorizedUserId != 0 ? AuthorizedUserId : (ChatId > 0 ? ChatId : 0);

  /// <summary>Chat events 13–20 can be shared, so they need a list of characters.</summary>
  public static bool IsChat(TelegramEvent kind) => kind is >= TelegramEvent.ChatPrivate and <= TelegramEvent.UniqueKilled;

  /// <summary>Whether the event is on: the set value, otherwise the default.</summary>
  public bool IsOn(TelegramEvent kind) => Events.TryGetValue(kind, out var on) ? on : Defaults.TryGetValue(kind, out var fallback) && fallback;

  /// <summary>Copy for editing, so changes do not touch the original.</summary>
  public TelegramConfig Copy() => new()
  {
    Enabled = Enabled,
    ChatId = ChatId,
    ChatTitle = ChatTitle,
    CooldownMinutes = CooldownMinutes,
    Events = new Dictionary<TelegramEvent, bool>(Events),
    ChatCharacters = new List<string>(ChatCharacters ?? []),
    ChatOwnMessages = ChatOwnMessages,
    RemoteControl = RemoteControl,
    AuthorizedUserId = AuthorizedUserId
  };
}

/// <summary>
/// Telegram settings files: Telegram.json (chat, enabled events) and Telegram.dat (bot key).
/// The key is encrypted with Windows data protection for the current user and never goes into
/// the JSON.
/// </summary>
public static class TelegramStore
{
  /// <summary>
  /// Enums are written by name, so saved files depend on TelegramEvent member names, not their
  /// numbers.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    WriteIndented = true,
    Converters = { new JsonStringEnumConverter() }
  };

  /// <summary>Entropy for the protection: only an extra input to it, not a real secret.</summary>
  private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VaroshBot.Manager.Telegram.v1");

  // 1 is CRYPTPROTECT_UI_FORBIDDEN: no pop-up windows.
  private const int UiForbidden = 0x1;

  public static string ConfigPath => Path.Combine(ConfigStore.UserDirectory, "Telegram.json");
  public static string TokenPath => Path.Combine(ConfigStore.UserDirectory, "Telegram.dat");

  /// <summary>
  /// Any read or parse failure yields a default, disabled config; the bad file is not backed up.
  /// </summary>
  public static TelegramConfig Load()
  {
    try
    {
      if (File.Exists(ConfigPath))
      {
        return JsonSerializer.Deserialize<TelegramConfig>(File.ReadAllText(ConfigPath), JsonOptions) ?? new TelegramConfig();
      }
    }
    catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
    {
      // No Telegram settings: the link is simply off.
    }

    return new TelegramConfig();
  }

  public static void Save(TelegramConfig config)
  {
    Directory.CreateDirectory(ConfigStore.UserDirectory);
    // Temp file then move: a failed write leaves the previous Telegram.json in place.
    var tempPath = ConfigPath + ".tmp";
    File.WriteAllText(tempPath, JsonSerializer.Serialize(config, JsonOptions));
    File.Move(tempPath, ConfigPath, overwrite: true);
  }

  /// <summary>Key from the file, or null: no file, or this account cannot decrypt it.</summary>
  public static string? LoadToken()
  {
    try
    {
      if (!File.Exists(TokenPath))
      {
        return null;
      }

      // Null here means decryption failed, for example under another Windows account.
      var plain = Unprotect(File.ReadAllBytes(TokenPath));
      return plain is null ? null : Encoding.UTF8.GetString(plain);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      return null;
    }
  }

  /// <summary>
  /// The key file exists, but this account cannot decrypt it.
  /// </summary>
  public static bool TokenUnreadable => File.Exists(TokenPath) && LoadToken() is null;

  /// <summary>
  /// False when encryption or writing fails; the previous Telegram.dat is then left as it was.
  /// </summary>
  public static bool SaveToken(string token)
  {
    try
    {
      var protectedToken = Protect(Encoding.UTF8.GetBytes(token));
      if (protectedToken is null)
      {
        return false;
      }

      Directory.CreateDirectory(ConfigStore.UserDirectory);
      var tempPath = TokenPath + ".tmp";
      File.WriteAllBytes(tempPath, protectedToken);
      File.Move(tempPath, TokenPath, overwrite: true);
      return true;
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      return false;
    }
  }

  private static byte[]? Protect(byte[] plain) => Transform(plain, protect: true);

  private static byte[]? Unprotect(byte[] data) => Transform(data, protect: false);

  /// <summary>
  /// Shared by protect and unprotect: the same entropy must be passed both ways, or the data will
  /// not decrypt.
  /// </summary>
  private static byte[]? Transform(byte[] input, bool protect)
  {
    var inputBlob = Blob(input);
    var entropyBlob = Blob(Entropy);
    // Starts zeroed so the finally block can tell whether Windows allocated an output buffer.
    var outputBlob = new DataBlob();

    try
    {
      var ok = protect
        ? CryptProtectData(ref inputBlob, "OneBot Telegram", ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref outputBlob)
        : CryptUnprotectData(ref inputBlob, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref outputBlob);

      if (!ok)
      {
        return null;
      }

      var result = new byte[outputBlob.Size];
      Marshal.Copy(outputBlob.Data, result, 0, outputBlob.Size);
      return result;
    }
    finally
    {
      Marshal.FreeHGlobal(inputBlob.Data);
      Marshal.FreeHGlobal(entropyBlob.Data);
      if (outputBlob.Data != IntPtr.Zero)
      {
        _ = LocalFree(outputBlob.Data); // Windows allocated this memory, so Windows frees it
      }
    }
  }

  private static DataBlob Blob(byte[] bytes)
  {
    // At least one byte is allocated so empty input still has a real pointer; Size stays 0.
    var blob = new DataBlob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
    Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
    return blob;
  }

  [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, ref DataBlob entropy, IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

  [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy, IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

  [DllImport("kernel32.dll")]
  private static extern IntPtr LocalFree(IntPtr memory);

  /// <summary>
  /// Layout must match the native DATA_BLOB: size first, then pointer.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct DataBlob
  {
    public int Size;
    public IntPtr Data;
  }
}
