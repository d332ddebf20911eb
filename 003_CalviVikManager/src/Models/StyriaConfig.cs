namespace CalviVik.Manager.Models;

public class StyriaConfig
{
    /// <summary>
    /// Null when unset or missing from the file.
    /// </summary>
    public string Group { get; set; }

    /// <summary>The characters that enter.</summary>
    public List<string> CharacterIds { get; set; } = new();

    /// <summary>
    /// Default times of day as text: prepare 19:40, register 19:50, battle 20:35.
    /// </summary>
    public string PrepareTime { get; set; } = "19:40";
    public string RegisterTime { get; set; } = "19:50";
    public string BattleTime { get; set; } = "20:35";

    /// <summary>Minutes a character waits after entering.</summary>
    public int EnterWaitMinutes { get; set; } = 2;

    /// <summary>
    /// All seven days by default. Being a list, it can hold the same day twice.
    /// </summary>
    public List<DayOfWeek> Days { get; set; } = new()
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
        DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    };

    /// <summary>
    /// By default three tries 30 seconds apart, which puts 60 seconds between the first and the
    /// last.
    /// </summary>
    public int RegisterTries { get; set; } = 3;
    public int RegisterIntervalSeconds { get; set; } = 30;

    /// <summary>Town the daily path starts and ends in.</summary>
    public ushort TownRegion { get; set; }
    public string TownName { get; set; } = string.Empty;
    public string TownPoint { get; set; } = string.Empty;

    public bool ReopenSwitchedOut { get; set; } = true;

    /// <summary>Profile per character.</summary>
    public Dictionary<string, string> Profiles { get; set; } = new();

    /// <summary>
    /// The profile each character goes to train in once the event is over.
    /// </summary>
    public Dictionary<string, string> TrainingProfiles { get; set; } = new();

    /// <summary>
    /// After, Busy and NotEntered have no initializer and default to each enum's zero value.
    /// </summary>
    public StyriaAfter After { get; set; }

    public bool UnequipSuit { get; set; }

    public StyriaBusy Busy { get; set; }

    public StyriaNotEntered NotEntered { get; set; }

    public bool DebugLog { get; set; }
}
