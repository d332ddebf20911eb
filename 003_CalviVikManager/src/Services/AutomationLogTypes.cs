/*
 * Types shared by automation logging and notifications: why a bot exited, Boi milestones, two
 * log-level scales, a read-only log entry shape, and the Telegram events that can be reported.
 */
using CalviVik.Manager.Localization;

namespace CalviVik.Manager.Services;

public enum BotExitKind { ByUser = 0, Requested = 1, Hung = 2, Unexpected = 3 }
public enum BoiMilestone { Started = 0, RoundDone = 1, Finished = 2, Stopped = 3 }
/// <summary>
/// Values 0 to 3 match HwtLogLevel name for name; Debug at 4 has no counterpart there, nor in
/// IAutomationLogEntry.Level.
/// </summary>
public enum BoiLogLevel { Info = 0, Success = 1, Warning = 2, Error = 3, Debug = 4 }
public enum HwtLogLevel { Info = 0, Success = 1, Warning = 2, Error = 3 }

public interface IAutomationLogEntry
{
    DateTime Time { get; }
    string Nick { get; }
    HwtLogLevel Level { get; }
}

public enum TelegramEvent
{
    Disconnected = 0, PlannedClose = 1, Reconnected = 2,
    StoppedSelf = 3, StoppedUser = 4, Death = 5, DeathAutomation = 6,
    BoiStarted = 7, BoiRound = 8, BoiFinished = 9, BoiStopped = 10, BoiError = 11, BoiWarning = 12,
    ChatPrivate = 13, ChatParty = 14, ChatGuild = 15, ChatUnion = 16, ChatGlobal = 17, ChatStall = 18,
    UniqueAppeared = 19, UniqueKilled = 20,
    HwtStarted = 21, HwtRound = 22, HwtFinished = 23, HwtStopped = 24, HwtError = 25, HwtWarning = 26,
    StyStarted = 27, StyRound = 28, StyFinished = 29, StyStopped = 30, StyError = 31, StyWarning = 32,
}
