/*
 * Small records for the Styria event: a character's state and flags, a job suit state with its
 * time, and hunter and thief scores.
 */
namespace CalviVik.Manager.Models;

public class StyriaCharacter
{
    public StyriaCharState State { get; set; }
    public string Note { get; set; } = string.Empty;

    /// <summary>Whether this run switched the character out itself.</summary>
    public bool OpenedByManager { get; set; }

    public bool AfterDone { get; set; }
}

public class StyriaJobSuit
{
    public string State { get; set; } = string.Empty;

    public DateTime Time { get; set; }
}

public class StyriaScore
{
    public int Hunter { get; set; }
    public int Thief { get; set; }
    public DateTime Time { get; set; }
}
