// Stands in for the host bot.
namespace RSBot.Core.Components;

/// <summary>What the bot asks of the automations a plug-in runs.</summary>
public static class AutomationLink
{
    /// <summary>True while an automation runs; set by the plug-in that runs them.</summary>
    public static Func<bool>? Busy { get; set; }

    /// <summary>Closes the bot and the client so that the manager leaves them closed.</summary>
    public static Action? ExitStayClosed { get; set; }

    public static bool IsBusy => Busy?.Invoke() == true;
}
