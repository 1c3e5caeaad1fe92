/*
 * Sends an uploaded file stream to an Excel or CSV parser, chosen by its extension, and returns
 * that parser's result unchanged. Both methods use the same dispatch. One builds AR records and
 * also forwards payer type and unidentified claim collections; the other builds MER records
 * without them.
 */
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Infrastructure.FileParsers;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Infrastructure.Services;

public class FileParserService : IFileParserService, IAppService
{
    /// <summary>
    /// Both parsers are set once in the constructor and shared by both methods.
    /// </summary>
    private readonly IExcelParser _excelParser;
    private readonly ICsvParser _csvParser;

    /// <summary>
    /// There are no null checks here, so a missing parser shows up only when a file of its format
    /// is dispatched.
    /// </summary>
    public FileParserService(
        IExcelParser excelParser,
        ICsvParser csvParser)
    {
        _excelParser = excelParser;
        _csvParser = csvParser;
    }

    /// <summary>
    /// Both ".xls" and ".xlsx" go to the Excel parser, and the two collections pass through
    /// untouched.
    /// </summary>
    public async Task<InsuranceARRecords> ProcessFileAsync(Stream fileStream, string fileExtension, Guid ruleId, User currentUser, Guid appModuleId, ICollection<Guid> payerTypeIdList, ICollection<string> unIdentifiedClaimIdList)
    {
        // The extension is matched exactly, including the leading dot and letter case, so ".XLSX"
        // or "xlsx" throws NotSupportedException.
        return fileExtension switch
        {
            ".xlsx" or ".xls" =>
                await _excelParser.ParseAsync(fileStream, ruleId, currentUser, appModuleId, payerTypeIdList, unIdentifiedClaimIdList),

            ".csv" =>
                await _csvParser.ParseAsync(fileStream, ruleId, currentUser, appModuleId, payerTypeIdList, unIdentifiedClaimIdList),

            _ => throw new NotSupportedException("Unsupported file format")
        };
    }

    /// <summary>
    /// Same extension rules as ProcessFileAsync. An unknown extension throws here, before either
    /// parser touches the stream.
    /// </summary>
    public async Task<InsuranceARRecordsForMER> ProcessFileForMERAsync(Stream fileStream, string fileExtension, Guid ruleId, User currentUser, Guid appModuleId)
    {
        // For example, ".csv" reaches _csvParser.ParseForMERAsync with only the stream, rule, user
        // and module.
        return fileExtension switch
        {
            ".xlsx" or ".xls" =>
                await _excelParser.ParseForMERAsync(fileStream, ruleId, currentUser, appModuleId),

            ".csv" =>
                await _csvParser.ParseForMERAsync(fileStream, ruleId, currentUser, appModuleId),

            _ => throw new NotSupportedException("Unsupported file format")
        };
    }
}
