/*
 * Gathers everything saved for the run feature into one object: configuration, live progress,
 * per-key daily tallies, a last-reset marker and per-key coin counts. Every collection and most
 * strings start non-null, so a freshly built file holds empty containers instead of nulls.
 * Progress keeps per-character and per-account state in string-keyed maps and stamps its phase
 * start in UTC at construction.
 */
namespace CalviVik.Manager.Models;

public class BoiFile
{
    public BoiConfig Config { get; set; } = new();
    public BoiProgress Progress { get; set; } = new();
    public Dictionary<string, BoiDaily> Daily { get; set; } = new();
    public string LastDailyReset { get; set; } = string.Empty;
    public Dictionary<string, int> ArenaCoins { get; set; } = new();
}

public class BoiDaily
{
    public string Date { get; set; } = string.Empty;
    public int PartyRuns { get; set; }
    public int SoloRuns { get; set; }
    public bool SoloExhausted { get; set; }
    public bool PartyExhausted { get; set; }
}

public class BoiConfig
{
    public List<string> Groups { get; set; } = new();
    /// <summary>
    /// Morph defaults to the single letter A.
    /// </summary>
    public string Morph { get; set; } = "A";
    /// <summary>
    /// As a ushort, TownRegion spans 0 to 65535, with 0 as the default.
    /// </summary>
    public ushort TownRegion { get; set; } = 0;
    public string TownName { get; set; } = string.Empty;
    public string TownPoint { get; set; } = string.Empty;
    public List<string> Excluded { get; set; } = new();
    public bool UseHighestSkills { get; set; } = false;
    /// <summary>
    /// Defaults are two runs per mode and a 30-second gap.
    /// </summary>
    public int RunsPerMode { get; set; } = 2;
    public int RunGapSeconds { get; set; } = 30;
    public bool DailyResetEnabled { get; set; } = true;
    /// <summary>
    /// Kept as hour:minute text, default 00:05; nothing here parses it.
    /// </summary>
    public string DailyResetTime { get; set; } = "00:05";
    public int LostMinutes { get; set; } = 5;
    public bool ReturnToTraining { get; set; } = false;
    public int PartySize { get; set; } = 8;
    public int LoginTimeoutMinutes { get; set; } = 10;
    /// <summary>
    /// Timeouts are whole minutes: 10 for login, 45 for solo, 60 for party, and 10 for
    /// StuckMinutes.
    /// </summary>
    public int SoloTimeoutMinutes { get; set; } = 45;
    public int PartyTimeoutMinutes { get; set; } = 60;
    public int StuckMinutes { get; set; } = 10;
    public Dictionary<string, BoiTraining> Training { get; set; } = new();
    public Dictionary<string, string> Profiles { get; set; } = new();
    public bool RestartAfterDailyReset { get; set; } = false;
    public List<BoiAccount> Accounts { get; set; } = new();
    public List<string> RoundLeaders { get; set; } = new();
    public bool DebugLog { get; set; } = false;
}

public class BoiAccount
{
    /// <summary>
    /// An account groups character ids under a key and a name.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<string> CharacterIds { get; set; } = new();
}

public class BoiTraining
{
    public string CharacterId { get; set; } = string.Empty;
    public string Profile { get; set; } = string.Empty;
}

public class BoiProgress
{
    public bool Running { get; set; }
    public bool Paused { get; set; }
    public int Round { get; set; }
    /// <summary>
    /// An unset Phase holds the zero value of BoiPhase.
    /// </summary>
    public BoiPhase Phase { get; set; }
    public Dictionary<string, BoiCharacterProgress> Characters { get; set; } = new();
    /// <summary>
    /// When the current phase began (UTC).
    /// </summary>
    public DateTime PhaseStarted { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Keyed by string and separate from the BoiAccount list in the config.
    /// </summary>
    public Dictionary<string, BoiAccountState> Accounts { get; set; } = new();
}
