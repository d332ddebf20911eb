// Stands in for the host bot: how it finds the plug-ins and their packet handlers.
using System.Reflection;
using RSBot.Core.Network;
using RSBot.Core.Plugins;

namespace RSBot;

/// <summary>Finds the plug-ins in the plug-in assemblies of a folder (RSBot.*.dll).</summary>
public static class PluginHost
{
    /// <summary>
    /// Creates every plug-in and every packet handler of the assemblies; the handlers are
    /// registered with PacketManager at once, so the server's answers reach them.
    /// </summary>
    public static List<IPlugin> Load(string folder)
    {
        var plugins = new List<IPlugin>();
        foreach (var file in Directory.GetFiles(folder, "RSBot.*.dll"))
        {
            foreach (var type in Assembly.LoadFrom(file).GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }))
            {
                if (typeof(IPlugin).IsAssignableFrom(type))
                    plugins.Add((IPlugin)Activator.CreateInstance(type)!);
                else if (typeof(IPacketHandler).IsAssignableFrom(type))
                    PacketManager.RegisterHandler((IPacketHandler)Activator.CreateInstance(type)!);
            }
        }

        return plugins;
    }
}
