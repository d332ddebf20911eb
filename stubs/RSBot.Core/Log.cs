// Stands in for the host bot: the log goes to the console.
namespace RSBot.Core;

/// <summary>The bot's log.</summary>
public static class Log
{
    public static void Debug(string message) => Write("Debug", message);

    public static void Notify(string message) => Write("Notify", message);

    public static void Warn(string message) => Write("Warn", message);

    private static void Write(string level, string message) =>
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} [{level}] {message}");
}
