// Stands in for the host bot.
namespace RSBot.Core;

/// <summary>The bot's running parts: the bot loop and the proxy to the game servers.</summary>
public static class Kernel
{
    public static Bot Bot { get; set; } = new();

    public static Proxy Proxy { get; } = new();
}
