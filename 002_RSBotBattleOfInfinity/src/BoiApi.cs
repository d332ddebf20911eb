using CalviVik.Manager.Protocol;

namespace RSBot.BattleOfInfinity;

/// <summary>The Battle of Infinity as the manager link drives it.</summary>
public static class BoiApi
{
    /// <summary>A run is going on.</summary>
    public static bool Active => BoiEngine.Active;

    public static BoiStatus GetStatus() => BoiEngine.GetStatus();

    /// <summary>Starts or refreshes a run; null, or the error key for the manager.</summary>
    public static string? Start(string? argument) => BoiEngine.Start(argument);

    /// <summary>"now" stops at once; otherwise the battle in progress ends first.</summary>
    public static string? Stop(string? argument) => BoiEngine.Stop(argument);
}
