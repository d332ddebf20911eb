using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalviVik.Manager.Services;

/// <summary>
/// Настройки отчётов в Telegram: чат, события и защита от спама.
/// Ключ бота — в <see cref="TelegramStore"/>, не в этом файле.
/// </summary>
public sealed class TelegramConfig
{
  /// <summary>
  /// Что Бот пишет по умолчанию, если событие не настроено.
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
    // Своя категория у каждой автоматизации.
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

  /// <summary>Заголовок чата.</summary>
  public string ChatTitle { get; set; } = string.Empty;

  public int CooldownMinutes { get; set; }

  /// <summary>
  /// Holds only explicit settings; an event missing here falls back to Defaults in IsOn.
  /// </summary>
  public Dictionary<TelegramEvent, bool> Events { get; set; } = [];

  /// <summary>
  /// Персонажи, для которых пересылаются события чата.
  /// </summary>
  public List<string> ChatCharacters { get; set; } = [];

  /// <summary>
  /// Пересылать и свои сообщения в чате.
  /// </summary>
  public bool ChatOwnMessages { get; set; }

  /// <summary>Команды из Telegram для подключённого персонажа.</summary>
  public bool RemoteControl { get; set; }

  /// <summary>Пользователь, которому разрешено управление. 0 — не задан.</summary>
  public long AuthorizedUserId { get; set; }

  /// <summary>
  /// Кому принадлежит чат управления. Старые конфиги хранили только ChatId:
  /// в личных сообщениях это тот же идентификатор пользователя.
  /// </summary>
  public long ControllerId => AuthorizedUserId != 0 ? AuthorizedUserId : (ChatId > 0 ? ChatId : 0);

  /// <summary>События чата 13–20 бывают общими — им нужен список персонажей.</summary>
  public static bool IsChat(TelegramEvent kind) => kind is >= TelegramEvent.ChatPrivate and <= TelegramEvent.UniqueKilled;

  /// <summary>Событие включено: то, что настроено, иначе значение по умолчанию.</summary>
  public bool IsOn(TelegramEvent kind) => Events.TryGetValue(kind, out var on) ? on : Defaults.TryGetValue(kind, out var fallback) && fallback;

  /// <summary>Копия для правки — изменения не задевают оригинал.</summary>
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
/// Файлы настроек Telegram: Telegram.json (чат, включённые события)
/// и Telegram.dat (ключ бота). Ключ шифруется защитой Windows для текущего
/// пользователя и в JSON не попадает.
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

  /// <summary>Энтропия для защиты — только добавка к ней, не настоящий секрет.</summary>
  private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VaroshBot.Manager.Telegram.v1");

  // 1 — CRYPTPROTECT_UI_FORBIDDEN: без всплывающих окон.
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
      // Нет настроек Telegram — связь просто выключена.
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

  /// <summary>Ключ из файла или null: файла нет либо он не расшифровывается этой учёткой.</summary>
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
  /// Файл ключа есть, но не расшифровывается этой учёткой.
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
        _ = LocalFree(outputBlob.Data); // память выделил Windows, ей и чистить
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
