using cyrelor.Domain.Entities.ClaimAggregate;

namespace cyrelor.Infrastructure.FileParsers;

/// <summary>
/// Placeholder parser: the stream and rule id are ignored and empty record sets are returned.
/// </summary>
public class CsvParser : ICsvParser
{
    public async Task<InsuranceARRecords> ParseAsync(Stream stream, Guid ruleId)
    {
        return await Task.FromResult(new InsuranceARRecords());
    }

    public async Task<InsuranceARRecordsForMER> ParseForMERAsync(Stream stream, Guid ruleId)
    {
        return await Task.FromResult(new InsuranceARRecordsForMER());
    }
}
