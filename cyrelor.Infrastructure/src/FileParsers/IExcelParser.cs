using OfficeOpenXml;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Infrastructure.FileParsers;

public interface IExcelParser : IAppService
{
    /// <summary>
    /// unIdentifiedClaimIdList may be null; payerTypeIdList and currentUser are declared
    /// non-nullable.
    /// </summary>
    Task<InsuranceARRecords> ParseAsync(Stream stream, Guid ruleId, User currentUser, Guid appModuleId,
        ICollection<Guid> payerTypeIdList, ICollection<string>? unIdentifiedClaimIdList);
    
    Task<InsuranceARRecordsForMER> ParseForMERAsync(Stream stream, Guid ruleID, User currentUser, Guid appModuleId);

    /// <summary>
    /// The same two parses over rows already read into a worksheet, headers in row 1 (CsvParser
    /// reads a .csv into one).
    /// </summary>
    Task<InsuranceARRecords> ParseAsync(ExcelWorksheet worksheet, Guid ruleId, User currentUser, Guid appModuleId,
        ICollection<Guid> payerTypeIdList, ICollection<string>? unIdentifiedClaimIdList);

    Task<InsuranceARRecordsForMER> ParseForMERAsync(ExcelWorksheet worksheet, Guid ruleID, User currentUser, Guid appModuleId);
}
