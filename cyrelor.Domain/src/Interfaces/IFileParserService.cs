/*
 * Turns an uploaded claims file stream into insurance AR records, with the extension naming the
 * format to read. ProcessFileAsync also takes payer type ids and unidentified claim ids, which the
 * MER variant does not.
 */
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System;
using System.Collections.Generic;

namespace cyrelor.Domain.Interfaces
{
    public interface IFileParserService:IAppService
    {
        Task<InsuranceARRecords> ProcessFileAsync(
       Stream fileStream,
       string fileExtension,
       Guid ruleId,
       User currentUser,
       Guid appModuleId,
       ICollection<Guid> payerTypeIdList,
       ICollection<string> UnIdentifiedClaimIdList
       );

        Task<InsuranceARRecordsForMER> ProcessFileForMERAsync(
       Stream fileStream,
       string fileExtension,
       Guid ruleId,
       User currentUser,
       Guid appModuleId
       );
    }
}
