namespace CalviVik.Manager.Protocol;

/// <summary>
/// The Battle of Infinity run of a bot.
/// </summary>
public sealed class BoiStatus
{
    public bool Active { get; set; }

    /// <summary>solo or party.</summary>
    public string Mode { get; set; } = "";

    public string State { get; set; } = "";
    public bool Inside { get; set; }
    public int Stage { get; set; }

    /// <summary>The newest entries, so the manager counts each one once by its id.</summary>
    public BoiEntry[]? Entries { get; set; }

    public bool Exhausted { get; set; }
    public string Message { get; set; } = "";
    public string Meet { get; set; } = "";

    /// <summary>Seconds.</summary>
    public int NextRunIn { get; set; }

    /// <summary>Lines since the last status; null when there are none.</summary>
    public string[]? Debug { get; set; }
}

/// <summary>
/// One entry into Battle of Infinity.
/// </summary>
public sealed class BoiEntry
{
    public string Id { get; set; } = "";
    public string Mode { get; set; } = "";
    public DateTime Time { get; set; }
}

/// <summary>
/// The Holy Water Temple run of a bot.
/// </summary>
public sealed class HwtStatus
{
    /// <summary>The nearest boss's id; 0 for none.</summary>
    public uint Boss { get; set; }

    public string? BossName { get; set; }

    /// <summary>Counts of the five flowers; index 0 is flower 1.</summary>
    public int[]? Flowers { get; set; }

    public bool Active { get; set; }
    public string State { get; set; } = "";
    public int Floor { get; set; }
    public bool Inside { get; set; }
    public bool Entered { get; set; }
    public bool Finished { get; set; }
    public bool NoRights { get; set; }
    public string Message { get; set; } = "";
    public string[]? Debug { get; set; }
}

/// <summary>
/// The Styria run of a bot.
/// </summary>
public sealed class StyriaStatus
{
    public bool Active { get; set; }

    /// <summary>prepare, register, hold, finish, or empty when idle.</summary>
    public string Step { get; set; } = "";

    public string State { get; set; } = "";
    public bool Inside { get; set; }
    public bool Entered { get; set; }
    public int Region { get; set; }
    public string JobSuit { get; set; } = "";
    public int ScoreHunter { get; set; } = -1;
    public int ScoreThief { get; set; } = -1;

    /// <summary>UTC time of the last score notice.</summary>
    public DateTime? ScoreAt { get; set; }

    public int RemainingSeconds { get; set; } = -1;
    public string Message { get; set; } = "";
    public string[]? Debug { get; set; }
}
