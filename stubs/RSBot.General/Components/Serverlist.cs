// Stands in for the host bot.
namespace RSBot.General.Components;

/// <summary>The game servers of the gateway.</summary>
public static class Serverlist
{
    /// <summary>The server the login joins, or null.</summary>
    public static Server? Joining { get; set; }
}

/// <summary>A game server.</summary>
public class Server
{
    public string Name { get; set; } = string.Empty;
}
