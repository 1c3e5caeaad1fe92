/*
 * Parses a CSV stream into insurance AR records for a rule, user and app module.
 */
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Infrastructure.FileParsers;

public interface ICsvParser
{
    Task<InsuranceARRecords> ParseAsync(Stream stream, Guid ruleId, User currentUser, Guid appModuleId,
        ICollection<Guid> payerTypeIdList, ICollection<string>? unIdentifiedClaimIdList);
    /// <summary>
    /// The MER parse takes no payer-type filter and may return null.
    /// </summary>
    Task<InsuranceARRecordsForMER?> ParseForMERAsync(Stream stream, Guid ruleId, User currentUser, Guid appModuleId);
}
