// Stands in for the host bot.
namespace RSBot.Core.Components.Scripting;

/// <summary>A command of the walk scripts, e.g. "move" or "dismount".</summary>
public interface IScriptCommand
{
    string Name { get; }

    /// <summary>Runs the command with the arguments of its script line; false when it failed.</summary>
    bool Execute(string[] arguments);
}
