// Stands in for the host bot.
using RSBot.Core.Components.Scripting;

namespace RSBot.Core.Components;

/// <summary>The bot's walk scripts.</summary>
public static class ScriptManager
{
    /// <summary>The script commands, each known by its name.</summary>
    public static List<IScriptCommand> CommandHandlers { get; } =
        [new MoveScriptCommand(), new TeleportScriptCommand(), new DismountScriptCommand()];
}
