/*
 * Supplies the current time through an interface, so callers can substitute it.
 */
namespace cyrelor.Shared.Abstractions;

public interface IDateTimeService
{
  DateTime Now { get; }
}
