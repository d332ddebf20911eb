using CalviVik.Manager.Protocol;

namespace RSBot.HolyWaterTemple;

/// <summary>
/// The Holy Water Temple job as the manager link sees it: each member hands on to HwtEngine.
/// </summary>
public static class HwtApi
{
    /// <summary>A job runs and has not been cancelled.</summary>
    public static bool Active => HwtEngine.Active;

    /// <summary>State, floor, boss and flowers for the manager's status poll.</summary>
    public static HwtStatus GetStatus() => HwtEngine.GetStatus();

    /// <summary>Starts a job; null, or "invalid_argument" for a missing or bad floor.</summary>
    public static string? Start(string argument) => HwtEngine.Start(argument);

    /// <summary>Ends the running job, if any; the state goes back to Idle.</summary>
    public static string? Stop(string argument) => HwtEngine.Stop(argument);

    /// <summary>Uses the summon flowers given by number; "used=…;failed=…;missing=…".</summary>
    public static string UseFlowers(string argument) => HwtEngine.UseFlowers(argument);

    /// <summary>Uses a resurrection scroll when dead: "alive", "missing", "used" or "refused".</summary>
    public static string UseResurrectionScroll() => HwtEngine.UseResurrectionScroll();
}
