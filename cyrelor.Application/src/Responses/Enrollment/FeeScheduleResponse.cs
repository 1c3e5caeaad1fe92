/*
 * Positional record that summarises a fee schedule: its id, name, effective range, flags and
 * creator.
 */
namespace cyrelor.Application.Responses.Enrollment
{
    public record FeeScheduleResponse
    (
        Guid id,
        string name,
        DateTime effectiveFrom,
        DateTime effectiveTo,
        bool isArchived,
        bool isActive,
        string createdByName,
        DateTime createdAt
    );
}
