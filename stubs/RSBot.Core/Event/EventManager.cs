// Stands in for the host bot.
using System.Reflection;

namespace RSBot.Core.Event;

/// <summary>The bot's events: a fired event reaches every handler subscribed to its name.</summary>
public static class EventManager
{
    private static readonly Dictionary<string, List<Delegate>> Subscribers = new();

    public static void SubscribeEvent(string name, Delegate handler)
    {
        lock (Subscribers)
        {
            if (!Subscribers.TryGetValue(name, out var handlers))
                Subscribers[name] = handlers = new List<Delegate>();
            handlers.Add(handler);
        }
    }

    /// <summary>
    /// Calls the event's handlers in the order they subscribed. A handler that fails is logged and
    /// the others still run.
    /// </summary>
    public static void FireEvent(string name, params object?[]? args)
    {
        Delegate[] handlers;
        lock (Subscribers)
            handlers = Subscribers.TryGetValue(name, out var list) ? list.ToArray() : [];

        foreach (var handler in handlers)
        {
            try
            {
                handler.DynamicInvoke(args);
            }
            catch (Exception ex)
            {
                Log.Warn($"[Event] {name}: {(ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message}");
            }
        }
    }
}
