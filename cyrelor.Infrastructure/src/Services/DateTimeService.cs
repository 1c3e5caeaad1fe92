/*
 * Supplies the current clock time behind the IDateTimeService interface.
 */
using cyrelor.Shared.Abstractions;

namespace cyrelor.Infrastructure.Services;

public class DateTimeService : IDateTimeService
{
    /// <summary>
    /// Despite the name Now, this returns UTC, not local time.
    /// </summary>
    public DateTime Now => DateTime.UtcNow;
}
