namespace CalviVik.Manager.Services;

/// <summary>
/// Current time in Turkey. Scheduled work runs on this clock rather than on
/// the computer's own time zone.
/// </summary>
public static class TurkeyTime
{
    public static DateTime Now()
    {
        // Tries the IANA id first, then the Windows id, so the lookup works whichever time zone
        // database the machine carries.
        foreach (var id in new[] { "Europe/Istanbul", "Turkey Standard Time" })
        {

            try
            {
                return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, id);
            }
            catch (TimeZoneNotFoundException)
            {
                // fall through to the UTC+3 estimate
                continue;
            }
            catch (InvalidTimeZoneException)
            {
                continue;
            }
        }

        // no timezone data on this machine — Turkey is UTC+3 all year
        return DateTime.UtcNow.AddHours(3);
    }
}
