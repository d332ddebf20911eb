// Stands in for the host bot: the program the manager starts. It does the host's part for the
// plug-ins and no more: takes the profile, character and launch mode from its command line,
// creates the plug-ins found beside it and runs until it is closed.
using System.Runtime.InteropServices;
using RSBot;
using RSBot.Core;
using RSBot.Core.Components;

var options = new Dictionary<string, string>();
// Arguments come as pairs: --profile NAME --character NAME --launch client|clientless|none.
for (var i = 0; i + 1 < args.Length; i += 2)
    if (args[i].StartsWith("--"))
        options[args[i][2..]] = args[i + 1];

ProfileManager.SelectedProfile = options.GetValueOrDefault("profile", ProfileManager.DefaultProfile);
ProfileManager.SelectedCharacter = options.GetValueOrDefault("character");
var launch = options.GetValueOrDefault("launch", "client");
// Only the clientless mode plays without the game client.
Game.Clientless = launch == "clientless";
Log.Notify($"[OneBot] profile {ProfileManager.SelectedProfile}, character {ProfileManager.SelectedCharacter}, launch {launch}");

var plugins = PluginHost.Load(AppContext.BaseDirectory);
foreach (var plugin in plugins)
{
    plugin.Initialize();
    Log.Notify($"[OneBot] plug-in {plugin.InternalName} loaded");
}

foreach (var plugin in plugins)
    plugin.OnLoadCharacter();

// The plug-ins work on their own threads and events; the program only stays open until it is
// closed. Ctrl+C or SIGTERM ends it normally, as closing the bot's window does, so the exit
// handlers run: the link says goodbye to the manager.
using var closed = new ManualResetEventSlim();
Action<PosixSignalContext> close = context =>
{
    context.Cancel = true;
    closed.Set();
};
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, close);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, close);
closed.Wait();
