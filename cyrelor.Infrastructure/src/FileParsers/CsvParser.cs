using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using OfficeOpenXml;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Infrastructure.FileParsers;

/// <summary>
/// Reads a .csv into a worksheet, record for record, and hands it to ExcelParser, which parses it
/// as the first sheet of a workbook: the same headers, grouping, rules and payer types.
/// </summary>
public class CsvParser : ICsvParser
{
    private readonly IExcelParser _excelParser;

    public CsvParser(IExcelParser excelParser)
    {
        _excelParser = excelParser;
    }

    public async Task<InsuranceARRecords> ParseAsync(Stream stream, Guid ruleId, User currentUser, Guid appModuleId, ICollection<Guid> payerTypeIdList, ICollection<string>? unIdentifiedClaimIdList)
    {
        using var package = new ExcelPackage();
        return await _excelParser.ParseAsync(ReadRows(stream, package), ruleId, currentUser, appModuleId, payerTypeIdList, unIdentifiedClaimIdList);
    }

    public async Task<InsuranceARRecordsForMER> ParseForMERAsync(Stream stream, Guid ruleId, User currentUser, Guid appModuleId)
    {
        using var package = new ExcelPackage();
        return await _excelParser.ParseForMERAsync(ReadRows(stream, package), ruleId, currentUser, appModuleId);
    }

    /// <summary>
    /// Each record, the header line first, becomes the next row of a new sheet of the package, each
    /// field a text cell.
    /// </summary>
    private static ExcelWorksheet ReadRows(Stream stream, ExcelPackage package)
    {
        var worksheet = package.Workbook.Worksheets.Add("csv");
        using var csv = new CsvReader(new StreamReader(stream), new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = false });
        for (var row = 1; csv.Read(); row++)
            for (var col = 0; col < csv.Parser.Count; col++)
                worksheet.Cells[row, col + 1].Value = csv.Parser[col];
        return worksheet;
    }
}
