namespace CalviVik.Manager.Services;

/// <summary>
/// Paces logins across the whole Manager: only a limited number of logins may
/// start within each gap.
/// </summary>
public sealed class LoginThrottle
{
    private static readonly TimeSpan Gap = TimeSpan.FromSeconds(12);

    /// <summary>
    /// MinValue makes the very first call always open a new window.
    /// </summary>
    private DateTime _lastStarted = DateTime.MinValue;

    /// <summary>
    /// How many logins the Manager may start within one gap.
    /// </summary>
    private const int PerGap = 2;

    private int _started = 0;

    /// <summary>
    /// Records a login about to start and returns false when the Manager must
    /// hold off — the allowed number of logins already started within the
    /// current gap. Callers poll this; it never blocks.
    /// </summary>
    public bool Turn()
    {
        if (DateTime.UtcNow - _lastStarted >= Gap)
        {
            // the gap has passed, so a new window opens for the next batch
            _lastStarted = DateTime.UtcNow;
            _started = 0;
        }

        // With PerGap 2 and Gap 12 s, calls at 0, 1 and 5 s return true, true, false, and a call
        // at 12 s opens a new window.
        if (_started >= PerGap)
            return false;

        _started++;
        return true;
    }
}
