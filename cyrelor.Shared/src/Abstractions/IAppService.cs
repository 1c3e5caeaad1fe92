/*
 * Turns a comma-separated date range in MM/dd/yyyy form, parsed with the invariant culture, into a
 * start and an end; when parsing succeeds, the end reaches the last tick of its day.
 */
using System.Globalization;

namespace cyrelor.Shared.Abstractions;

public interface IAppService
{
    public static (DateTime StartDate, DateTime EndDate) ParseDateRange(string dateRange)
    {
        const string format = "MM/dd/yyyy";
        var culture = CultureInfo.InvariantCulture;

        var dates = dateRange.Split(',', StringSplitOptions.RemoveEmptyEntries);
        switch (dates.Length)
        {
            // With two dates the end covers the whole last day, up to 23:59:59.9999999, as with
            // a single date.
            case 2 when DateTime.TryParseExact(dates[0], format, culture, DateTimeStyles.None, out var start) &&
                        DateTime.TryParseExact(dates[1], format, culture, DateTimeStyles.None, out var end):
                return (start, end.AddDays(1).AddTicks(-1));
            case 1 when DateTime.TryParseExact(dateRange, format, culture, DateTimeStyles.None, out var date):
                return (date, date.AddDays(1).AddTicks(-1));
        }

        // Empty input, three or more parts, or any part that fails to parse gives the widest
        // possible range instead of an error.
        return (DateTime.MinValue, DateTime.MaxValue);
    }
}
