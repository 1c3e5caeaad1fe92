// Stand-in for the ExpressTimezone package, which is not served: only the members the project
// calls, handed on to TimeZoneInfo (zone ids as the system knows them, e.g. "Asia/Karachi").
namespace ExpressTimezone;

public static class ExpressTimeZone
{
    public static DateTime UTCToRegionalTime(DateTime utcDateTime, string timeZoneId)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc),
            TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));

    public static DateTime RegionalTimeToUTC(DateTime regionalDateTime, string timeZoneId)
        => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(regionalDateTime, DateTimeKind.Unspecified),
            TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
}
