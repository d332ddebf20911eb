/*
 * Enumerations of states and options for the Boi, Hwt and Styria automations and for how a
 * character is launched, each member pinned to an explicit integer.
 */
namespace CalviVik.Manager.Models;

public enum BoiAccountState { Boi = 0, Returning = 1, Training = 2, Done = 3 }
public enum BoiPhase { Switching = 0, Solo = 1, Party = 2, Done = 3 }

public enum HwtAfterFloor { NextRun = 0, Training = 1, Stop = 2 }

public enum LaunchMode { None = 0, Client = 1, Clientless = 2 }

public enum StyriaAfter { Training = 0, Logout = 1, Town = 2 }
public enum StyriaNotEntered { WaitOthers = 0, Immediately = 1 }
public enum StyriaBusy { SkipCharacters = 0, SkipDay = 1 }

public enum StyriaPhase { Idle = 0, Preparing = 1, Registering = 2, Battle = 3, Finishing = 4, Done = 5 }
/// <summary>
/// Numbered 0 to 11 without gaps, laid out one stage per line, from Pending through Done.
/// </summary>
public enum StyriaCharState
{
    Pending = 0, Skipped = 1,
    Preparing = 2, Ready = 3,
    Registered = 4, RegisterFailed = 5, NoSuit = 6,
    Entered = 7, NotEntered = 8, Out = 9,
    Finishing = 10, Done = 11,
}
