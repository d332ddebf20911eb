using CalviVik.Manager.Protocol;

namespace RSBot.BattleOfInfinity;

/// <summary>The Styria Battleground and the job suit as the manager link drives them.</summary>
public static class StyriaApi
{
    /// <summary>A step is going on.</summary>
    public static bool Active => StyriaEngine.Active;

    public static StyriaStatus GetStatus() => StyriaEngine.GetStatus();

    /// <summary>Enters the step the argument names; null, or the error key for the manager.</summary>
    public static string Start(string argument) => StyriaEngine.Start(argument);

    public static string Stop(string argument) => StyriaEngine.Stop(argument);

    /// <summary>Puts the job suit on or takes it off in a town; null, or the error key.</summary>
    public static string JobSuit(bool on) => StyriaEngine.ManualJobSuit(on);
}
