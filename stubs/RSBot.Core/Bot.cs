// Stands in for the host bot. There is no botbase to run here: starting and stopping only change
// the state the plug-ins read.
namespace RSBot.Core;

/// <summary>The bot loop, which runs the chosen botbase.</summary>
public class Bot
{
    /// <summary>The chosen botbase, or null when none is chosen.</summary>
    public Botbase? Botbase { get; set; }

    public bool Running { get; private set; }

    /// <summary>True when the user stopped the bot last, rather than a plug-in or the bot itself.</summary>
    public bool StoppedByUser { get; private set; }

    public void Start()
    {
        Running = true;
        StoppedByUser = false;
    }

    public void Stop() => Running = false;

    public void StopByUser()
    {
        Stop();
        StoppedByUser = true;
    }
}

/// <summary>A botbase: what the bot does while it runs, e.g. "RSBot.Training".</summary>
public class Botbase
{
    public Botbase(string name) => Name = name;

    public string Name { get; }
}
