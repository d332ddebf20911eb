namespace CalviVik.Manager.Models;

public class HwtConfig
{
    /// <summary>Lead character of the run.</summary>
    public string LeaderId { get; set; } = string.Empty;
    /// <summary>The characters taking part, in order.</summary>
    public List<string> CharacterIds { get; set; } = new();

    /// <summary>The floors to run, in order.</summary>
    public List<int> Floors { get; set; } = new() { 1, 2, 3 };
    /// <summary>Entrance script.</summary>
    public string GateScript { get; set; } = string.Empty;
    /// <summary>Per-floor scripts, one per entry of <see cref="Floors"/>,
    /// matched by index.</summary>
    public List<string> FloorScripts { get; set; } = new()
    {
        string.Empty, string.Empty, string.Empty
    };
    /// <summary>
    /// Has no initializer and defaults to the enum's zero value.
    /// </summary>
    public HwtAfterFloor AfterFloor { get; set; }
    public int WaitSeconds { get; set; }
    public int ResWaitSeconds { get; set; } = 60;
    public bool UseResScroll { get; set; } = false;

    public List<int> Flowers { get; set; } = new();
    public int FlowerRange { get; set; } = 20;
    /// <summary>
    /// No initializer, so this stays null when unset or missing from the file, unlike the
    /// empty-string defaults elsewhere.
    /// </summary>
    public string Group { get; set; }
    public bool DebugLog { get; set; } = false;
    /// <summary>Profile per character.</summary>
    public Dictionary<string, string> Profiles { get; set; } = new();

    /// <summary>Training profile per character.</summary>
    public Dictionary<string, string> TrainingProfiles { get; set; } = new();
}

public class HwtProgress
{
    public string Day { get; set; } = string.Empty;
    /// <summary>
    /// Each value is an array whose length is not fixed here.
    /// </summary>
    public Dictionary<string, int[]> Used { get; set; } = new();
    public bool Running { get; set; }
    public int Floor { get; set; }
}

public class HwtFile
{
    /// <summary>
    /// Both parts are built up front, so neither is null after loading a file that omits it.
    /// </summary>
    public HwtConfig Config { get; set; } = new HwtConfig();
    public HwtProgress Progress { get; set; } = new HwtProgress();
}
