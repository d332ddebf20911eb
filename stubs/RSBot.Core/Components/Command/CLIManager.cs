// Stands in for the host bot. No game client is started here: "start-client" only marks it as
// running.
namespace RSBot.Core.Components.Command;

/// <summary>The bot's command-line commands.</summary>
public static class CLIManager
{
    public static void Execute(string command, string[] args)
    {
        if (command == "start-client")
            ClientManager.IsRunning = true;
    }
}
