/*
 * Formats the remaining premium time as days, hours and minutes through the PremiumFormat pattern,
 * or a dash when no date is known.
 */
using CalviVik.Manager.Localization;

namespace CalviVik.Manager.ViewModels;

public static class Formatting
{
    public static string Premium(DateTime? until)
    {
        if (until == null)
            return "—";

        var remaining = until.Value - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
            return Loc.Format("PremiumFormat", 0, 0, 0);
        // Compared against UtcNow; 1.5 days left gives 1, 12, 0, and an expired date gives zeros.
        return Loc.Format("PremiumFormat", (int)remaining.TotalDays, remaining.Hours, remaining.Minutes);
    }
}
