/*
 * Tracks one day's Styria run: whether it is running, its phase, per-character records, job suits,
 * switch-outs, and a score that starts null.
 */
namespace CalviVik.Manager.Models;

public class StyriaProgress
{
    public string Day { get; set; } = string.Empty;
    public bool Running { get; set; }
    public StyriaPhase Phase { get; set; }
    public Dictionary<string, StyriaCharacter> Characters { get; set; } = new();

    public Dictionary<string, StyriaJobSuit> JobSuits { get; set; } = new();

    /// <summary>
    /// Character id → where it was switched out to.
    /// </summary>
    public Dictionary<string, string> SwitchedOut { get; set; } = new();

    public StyriaScore Score { get; set; }
}
