/*
 * Extension methods that convert between UTC and regional time through the ExpressTimeZone
 * library, using "Asia/Karachi" when no timezone is given.
 */
using ExpressTimezone;

namespace cyrelor.Domain.Extensions;

public static class TimezoneExtensions
{
    public static DateTime ConvertToLocalTime(this DateTime dateTime, string userTimezone = "Asia/Karachi")
    {
        return ExpressTimeZone.UTCToRegionalTime(dateTime, userTimezone);
    }

    public static DateTime ConvertToUtc(this DateTime dateTime, string userTimezone = "Asia/Karachi")
    {
        return ExpressTimeZone.RegionalTimeToUTC(dateTime, userTimezone);
    }
}
