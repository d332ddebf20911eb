// Stands in for the host bot: the program the manager starts. It does the host's part for the
// plug-ins and no more: takes the profile, character and launch mode from its command line,
// creates the plug-ins found beside it and runs until it is closed.
using System.Reflection;
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Plugins;

var options = new Dictionary<string, string>();
// Arguments come as pairs: --profile NAME --character NAME --launch MODE.
for (var i = 0; i + 1 < args.Length; i += 2)
    if (args[i].StartsWith("--"))
        options[args[i][2..]] = args[i + 1];

ProfileManager.SelectedProfile = options.GetValueOrDefault("profile", string.Empty);
ProfileManager.SelectedCharacter = options.GetValueOrDefault("character", string.Empty);
var launch = options.GetValueOrDefault("launch", "client");
Log.Notify($"[OneBot] profile {ProfileManager.SelectedProfile}, character {ProfileManager.SelectedCharacter}, launch {launch}");

var plugins = new List<IPlugin>();
foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "RSBot.*.dll"))
{
    var assembly = Assembly.LoadFrom(file);
    foreach (var type in assembly.GetTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false }))
        plugins.Add((IPlugin)Activator.CreateInstance(type)!);
}

foreach (var plugin in plugins)
{
    plugin.Initialize();
    Log.Notify($"[OneBot] plug-in {plugin.InternalName} loaded");
}
foreach (var plugin in plugins)
    plugin.OnLoadCharacter();

// The plug-ins work on their own threads and events; the program only stays open until it is
// closed (Ctrl+C, or the manager ending the process).
Thread.Sleep(Timeout.Infinite);
