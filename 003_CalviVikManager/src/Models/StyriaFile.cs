namespace CalviVik.Manager.Models;

/// <summary>
/// Styria — saved settings and progress of the scheduled battle event.
/// </summary>
public class StyriaFile
{
    /// <summary>
    /// Created up front, so a file lacking either part still loads non-null.
    /// </summary>
    public StyriaConfig Config { get; set; } = new();
    public StyriaProgress Progress { get; set; } = new();
}
