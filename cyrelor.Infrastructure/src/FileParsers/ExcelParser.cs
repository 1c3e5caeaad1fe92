/*
 * Turns a receivables spreadsheet into claim aggregates. ParseAsync fills InsuranceARRecords with
 * Claim objects, and ParseForMERAsync fills InsuranceARRecordsForMER with ClaimSnapshotForMER
 * objects. Each parse loads the module's routing rules and configured field values from the claim
 * repository once, then maps the row-1 headers to column numbers. It then builds one ARModel per
 * data row, resolves its payer type, filters it, and sets its RuleID through
 * ApplyClaimConfigurationRulesNew and EvaluateCondition. Kept rows are bucketed by Charge ID text,
 * and the SetClaimObject methods fold each bucket into one claim with summed amounts and one
 * service line per row. Most failures are logged at row, rule, group or line level.
 */
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Utility;
using System.Linq;
using System.Text;

namespace cyrelor.Infrastructure.FileParsers
{
    /// <summary>
    /// Parses an uploaded receivables worksheet into claim records. Rows sharing a Charge ID become
    /// the service lines of one claim.
    /// </summary>
    public class ExcelParser : IExcelParser, IAppService
    {
        /// <summary>
        /// Both repository reads happen once per parse call, before any row is read. The returned
        /// rule list is then passed by reference to the rule matcher for every routed row, so any
        /// change the matcher makes to those rule objects lasts for the rest of the file and
        /// beyond.
        /// </summary>
        private readonly IClaimRepository _claimRepository;
        /// <summary>
        /// Every catch block in the class writes here. Most log the inner exception's message when
        /// there is one and the exception's own message otherwise. Only message strings are passed,
        /// so neither the exception type nor its stack trace reaches the log.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<LocalStorageService> _logger;
        /// <summary>
        /// Read once for each Charge ID group while claims are built. Every claim or snapshot
        /// produced by one parse therefore carries the tenant Id the provider reports at that
        /// moment, not one stored on the rows.
        /// </summary>
        private readonly ITenantProvider _tenantProvider;
        /// <summary>
        /// Only stores the three collaborators. The instance keeps no per-file state in fields:
        /// headers, groups and flags all live in locals of each parse call.
        /// </summary>
        public ExcelParser(IClaimRepository claimRepository, Microsoft.Extensions.Logging.ILogger<LocalStorageService> logger, ITenantProvider tenantProvider)
        {
            _claimRepository = claimRepository;
            _logger = logger;
            _tenantProvider = tenantProvider;
        }
        /// <summary>
        /// Reads only the first worksheet.
        /// </summary>
        public async Task<InsuranceARRecords> ParseAsync(Stream stream, Guid ruleID, User currentUser, Guid appModuleId, ICollection<Guid> payerTypeIdList, ICollection<string> unIdentifiedClaimIdList)
        {
            // The package holds the parsed workbook that the worksheet belongs to. Because the
            // inner call is awaited before this method returns, the package is disposed at the end
            // of this scope only after every row has been read. Returning the inner task without
            // awaiting would end the scope, and dispose the package, while the inner parse was
            // still waiting on the repository.
            using var excelPackage = new ExcelPackage(stream);
            return await ParseAsync(excelPackage.Workbook.Worksheets[0], ruleID, currentUser, appModuleId, payerTypeIdList, unIdentifiedClaimIdList); // Assuming the Excel file has a single worksheet
        }

        /// <summary>
        /// Reads the given worksheet (CsvParser hands one holding a .csv). Row 1 holds the headers
        /// and data starts at row 2. A row-level failure is logged and only that row is dropped.
        /// Failures outside the row loop are logged and rethrown. An empty payerTypeIdList, or a
        /// null or empty unIdentifiedClaimIdList, turns that filter off.
        /// </summary>
        public async Task<InsuranceARRecords> ParseAsync(ExcelWorksheet worksheet, Guid ruleID, User currentUser, Guid appModuleId, ICollection<Guid> payerTypeIdList, ICollection<string> unIdentifiedClaimIdList)
        {
            // The catch below logs once and rethrows with throw;, which keeps the original stack
            // trace for the caller. Row-level failures never reach it, because they are handled
            // inside the loop. The repository calls, the Dimension access, the header loop and
            // IsRowEmpty all run outside that inner handling.
            try
            {
                #region Get Rules  
                // Reassigned for every row before it is used. The payer lookup built from it has
                // three outcomes: a matching configured value, null when no module-scoped
                // payer-type field or value matches the text, and a newly constructed
                // ClaimConfigurationRuleFieldValue when the repository returned no fields at all.
                // That constructed object is not null, so when payerTypeIdList is non-empty the
                // filter checks the list against the Id of a fresh object.
                string payerType = string.Empty;
                // Routing rules for this module are loaded once and checked against every row. A
                // rule that matches leaves its Id on claim.RuleID.
                var result = await _claimRepository.GetPagedClaimConfigurationRules(appModuleId: appModuleId, request: null, ruleId: null, userId: null, orderBy: 0, orderByDesc: true);
                #endregion
                #region ClaimConfigurationRulesV2
                // These are the configured field values that a row's "Payer Type" text is matched
                // against to find a payer type Id.
                List<ClaimConfigurationRuleField> fieldValues = await _claimRepository.GetClaimConfigurationFieldDetail(string.Empty, appModuleId);

                // Only one of these module flags can be true. When none is true, every row is
                // checked against the rules (see the else branch below).
                bool isInsARD1 = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.AR_D1_INS;
                // Under a D2 module, a row whose division resolves to "d1" is still parsed and,
                // with an empty ruleID, still kept. It is not routed, though, so its RuleID stays
                // at the value the new ARModel starts with. The same holds for "d2" rows under a
                // D1 module.
                bool isInsARD2 = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.AR_D2_INS;
                // When the module is the patient D1 module, neither rule branch below runs for any
                // row, so every row keeps the RuleID it was created with. With a non-empty ruleID
                // argument, a row then survives only if that starting value already equals ruleID.
                bool isPATARD1 = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.AR_D1_PAT;
                // Receives claims only at the end, through SetClaimObject. Rows that fail or are
                // filtered out leave nothing in it, and a file whose every row is dropped returns
                // this object with nothing added.
                var insuranceAR = new InsuranceARRecords();
                // Declared outside the loop but overwritten at the start of every row's try block,
                // so no row inherits the previous row's division, even when the "Practice
                // Division" column is missing.
                string practiceDivision = string.Empty;
                // Keyed by the exact Charge ID text with the default ordinal string comparer.
                // "1001" and "1001 " form two groups, and so do "A1" and "a1". Each list is
                // created holding its first row, so no group is ever empty when SetClaimObject
                // reads it.
                var arModelList = new Dictionary<string, List<ARModel>>();

                // EPPlus leaves Dimension null on a sheet with no cells. In that case this throws
                // and the outer catch rethrows.
                var rowCount = worksheet.Dimension.Rows;
                // Both counts serve as the last row and column index for every loop below,
                // IsRowEmpty included, counting from 1.
                var colCount = worksheet.Dimension.Columns;
                #endregion
                #region Map Index of Excel
                // Header lookups are exact and case-sensitive after trimming. If a header repeats,
                // the rightmost column wins. Blank headers are left out, so their columns are
                // never read by name.
                var columnIndexMap = new Dictionary<string, int>();
                var sb = new StringBuilder(string.Empty);
                // Only row 1 is read for headers. A file with a title row above its headers maps
                // the title cells instead, so most field lookups miss and those fields take their
                // missing-column defaults.
                for (int col = 1; col <= colCount; col++)
                {
                    // For example, a header cell " Units " is stored under "Units" and is found by
                    // the Units mapping, while a header "UNITS" is stored as written and no
                    // mapping reads it.
                    var colName = worksheet.Cells[1, col].Text.Trim();
                    // A blank header is not mapped, but its column still counts toward colCount.
                    // IsRowEmpty therefore still looks at that column, so a row with text only
                    // under a blank header is not skipped as empty.
                    if (!string.IsNullOrEmpty(colName))
                    {
                        // The indexer is used rather than Add. Add would throw ArgumentException
                        // on the second occurrence of a header and abort the whole parse, while
                        // the indexer overwrites. With "Units" in columns 4 and 9, the map holds
                        // 9.
                        columnIndexMap[colName] = col;
                        sb.AppendLine(colName);
                    }
                }
                #endregion

                // Every cell is read through Text, which gives the displayed, formatted string
                // rather than the stored value.
                for (var row = 2; row <= rowCount; row++) // Starting from row 2 assuming headers are in row 1
                {
                    // Rows that are blank or whitespace across every column are skipped before any
                    // parsing or filtering.
                    if (IsRowEmpty(worksheet, row, colCount)) { continue; }
                    // Everything from here to the grouping step shares one handler. A throw from
                    // any field conversion or lookup drops just this row. Rows already placed in
                    // arModelList stay, and later rows are still read.
                    try
                    {
                        #region other Irregular maping
                        // The division is lowercased here. The "D1"/"D2" defaults below stay
                        // uppercase, and the rule gate compares in lowercase so both forms match.
                        practiceDivision = columnIndexMap.ContainsKey("Practice Division") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Practice Division")].Text.ToLower().Trim() : string.Empty;
                        // A blank division takes the module's own division, so files without the
                        // column still pass the division gate further down.
                        if ((practiceDivision.Trim() == string.Empty) & isInsARD1) { practiceDivision = "D1"; }
                        else if ((practiceDivision.Trim() == string.Empty) & isInsARD2) { practiceDivision = "D2"; }
                        // Lowercased and trimmed so it can match the configured payer type values,
                        // which get the same treatment.
                        payerType = columnIndexMap.ContainsKey("Payer Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Payer Type")].Text.ToLower().Trim() : string.Empty;
                        #endregion
                        #region with new rules
                        // The result is null when no "payer type" field exists for this module or
                        // no value matches the row's text. Only configuration entries whose
                        // ModuleId equals this module are considered.
                        var payerObj = fieldValues.Any() ? fieldValues.FirstOrDefault(p => p.FieldName.ToLower().Trim() == "payer type" && (p.ModuleId != null && p.ModuleId == appModuleId))?.ClaimConfigurationRuleFieldValues?.Where(p => p.FieldValue.ToLower().Trim() == payerType && (p.ModuleId != null && p.ModuleId == appModuleId)).FirstOrDefault() : new ClaimConfigurationRuleFieldValue();
                        // A row is dropped only when its payer type was recognised and is not one
                        // of the requested Ids. Unrecognised payer types always pass through.
                        if (payerObj != null && payerTypeIdList.Any() && !payerTypeIdList.Contains(payerObj.Id)) { continue; }
                        #endregion
                        #region check for segregation
                        // The claim-list filter applies only when the file has a "Primary Claim
                        // ID" column. It uses the raw, untrimmed cell text, which must match
                        // exactly.
                        if (unIdentifiedClaimIdList != null && unIdentifiedClaimIdList.Any() && columnIndexMap.ContainsKey("Primary Claim ID") && !unIdentifiedClaimIdList.Contains(worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Claim ID")].Text)) { continue; }
                        #endregion
                        // The names are tried in this order, and the first header that exists
                        // supplies ZipCode.
                        string[] zipCodeList = { "Zip Code", "Zip", "Zipcode", "zip code", "zipcode" };
                        // The list order settles ties: a file with both "Zip" and "zipcode"
                        // headers reads the Zip column. Matching is exact, so a header such as
                        // "ZIP" or "Zip code" is never found and ZipCode stays empty.
                        var zipCodeColumnName = zipCodeList.FirstOrDefault(k => columnIndexMap.ContainsKey(k));
                        // Missing columns give empty text, with three exceptions:
                        // PatientDateofBirth gets DateTime.MinValue, PrimaryLatestClaimNoteDate
                        // gets null and MER gets zero. Money columns lose only the dollar sign
                        // here and stay text until SetClaimObject converts them, so "1,250.00"
                        // reaches ToDecimal with its comma. RuleID is not set in this initializer.
                        // CreatedAt is read from the clock per row, so lines of one charge carry
                        // slightly different times, and the claim later takes its
                        // representative's.
                        var claim = new ARModel
                        {
                            PracticeDivision = practiceDivision,
                            PayerType = payerObj?.FieldValue,
                            PayerTypeId = payerObj?.Id,
                            AccountStatus = columnIndexMap.ContainsKey("Account Status") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Account Status")].Text : string.Empty,
                            AccountType = columnIndexMap.ContainsKey("Account Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Account Type")].Text : string.Empty,
                            ClaimType = columnIndexMap.ContainsKey("Claim Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Claim Type")].Text : string.Empty,
                            Adjustment = columnIndexMap.ContainsKey("Adjustment") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Adjustment")].Text : string.Empty,
                            Appeal = columnIndexMap.ContainsKey("Appeal") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Appeal")].Text : string.Empty,
                            ARAgebyCreatedDate = columnIndexMap.ContainsKey("AR Age by Created Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("AR Age by Created Date")].Text : string.Empty,
                            ARAgebyServiceDate = columnIndexMap.ContainsKey("AR Age by Service Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("AR Age by Service Date")].Text : string.Empty,
                            ARType = columnIndexMap.ContainsKey("AR Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("AR Type")].Text : string.Empty,
                            BillingProvider = columnIndexMap.ContainsKey("Billing Provider") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Billing Provider")].Text : string.Empty,
                            ChargeAmount = columnIndexMap.ContainsKey("Charge Amount") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Charge Amount")].Text.Replace("$", "") : string.Empty,
                            ChargeID = columnIndexMap.ContainsKey("Charge ID") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Charge ID")].Text : string.Empty,
                            ChartNumber = columnIndexMap.ContainsKey("Chart Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Chart Number")].Text : string.Empty,
                            CreatedDate = columnIndexMap.ContainsKey("Created Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Created Date")].Text : string.Empty,
                            DateofService = columnIndexMap.ContainsKey("Date of Service") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Date of Service")].Text : string.Empty,
                            DiagnosisCode1 = columnIndexMap.ContainsKey("Diagnosis Code 1") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Diagnosis Code 1")].Text : string.Empty,
                            DiagnosisCode2 = columnIndexMap.ContainsKey("Diagnosis Code 2") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Diagnosis Code 2")].Text : string.Empty,
                            DiagnosisCode3 = columnIndexMap.ContainsKey("Diagnosis Code 3") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Diagnosis Code 3")].Text : string.Empty,
                            DiagnosisCode4 = columnIndexMap.ContainsKey("Diagnosis Code 4") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Diagnosis Code 4")].Text : string.Empty,
                            GuarantorName = columnIndexMap.ContainsKey("Guarantor Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Guarantor Name")].Text : string.Empty,
                            InsuranceBalance = columnIndexMap.ContainsKey("Insurance Balance") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Insurance Balance")].Text.Replace("$", "") : string.Empty,
                            InsurancePayment = columnIndexMap.ContainsKey("Insurance Payment") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Insurance Payment")].Text.Replace("$", "") : string.Empty,
                            LocationName = columnIndexMap.ContainsKey("Location Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Location Name")].Text : string.Empty,
                            Modifier1 = columnIndexMap.ContainsKey("Modifier 1") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Modifier 1")].Text : string.Empty,
                            Modifier2 = columnIndexMap.ContainsKey("Modifier 2") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Modifier 2")].Text : string.Empty,
                            Modifier3 = columnIndexMap.ContainsKey("Modifier 3") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Modifier 3")].Text : string.Empty,
                            Modifier4 = columnIndexMap.ContainsKey("Modifier 4") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Modifier 4")].Text : string.Empty,
                            OverPayment = columnIndexMap.ContainsKey("Over Payment") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Over Payment")].Text.Replace("$", "") : string.Empty,
                            PatientBalance = columnIndexMap.ContainsKey("Patient Balance") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Balance")].Text.Replace("$", "") : string.Empty,
                            PatientDateofBirth = columnIndexMap.ContainsKey("Patient Date of Birth") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Date of Birth")].Text.ToDateTime() : DateTime.MinValue,
                            PatientEmail = columnIndexMap.ContainsKey("Patient Email") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Email")].Text : string.Empty,
                            PatientGender = columnIndexMap.ContainsKey("Patient Gender") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Gender")].Text : string.Empty,
                            PatientPayment = columnIndexMap.ContainsKey("Patient Payment") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Payment")].Text.Replace("$", "") : string.Empty,
                            PatientPreferredPhoneNumber = columnIndexMap.ContainsKey("Patient Preferred Phone Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Preferred Phone Number")].Text : string.Empty,
                            PatientResponsibility = columnIndexMap.ContainsKey("Patient Responsibility") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Responsibility")].Text.Replace("$", "") : string.Empty,
                            PracticeName = columnIndexMap.ContainsKey("Practice Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Practice Name")].Text : string.Empty,
                            PrimaryClaimID = columnIndexMap.ContainsKey("Primary Claim ID") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Claim ID")].Text : string.Empty,
                            PrimaryInsuranceID = columnIndexMap.ContainsKey("Primary Insurance ID") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Insurance ID")].Text : string.Empty,
                            PrimaryLatestClaimNote = columnIndexMap.ContainsKey("Primary Latest Claim Note") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Latest Claim Note")].Text : string.Empty,
                            PrimaryLatestClaimNoteDate = columnIndexMap.ContainsKey("Primary Latest Claim Note Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Latest Claim Note Date")].Text : null,
                            PrimaryLatestClaimNoteUser = columnIndexMap.ContainsKey("Primary Latest Claim Note User") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Latest Claim Note User")].Text : string.Empty,
                            PrimaryPayerClass = columnIndexMap.ContainsKey("Primary Payer Class") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Class")].Text : string.Empty,
                            PrimaryPayerGroupName = columnIndexMap.ContainsKey("Primary Payer Group Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Group Name")].Text : string.Empty,
                            PrimaryPayerGroupNumber = columnIndexMap.ContainsKey("Primary Payer Group Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Group Number")].Text : string.Empty,
                            PrimaryPayerName = columnIndexMap.ContainsKey("Primary Payer Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Name")].Text : string.Empty,
                            PrimaryPayerPhoneNumber = columnIndexMap.ContainsKey("Primary Payer Phone Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Phone Number")].Text : string.Empty,
                            PrimaryPayerType = columnIndexMap.ContainsKey("Primary Payer Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Type")].Text : string.Empty,
                            PrimarySubscriberName = columnIndexMap.ContainsKey("Primary Subscriber Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Subscriber Name")].Text : string.Empty,
                            ProcedureCode = columnIndexMap.ContainsKey("Procedure Code") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Procedure Code")].Text : string.Empty,
                            ReferralSource = columnIndexMap.ContainsKey("Referral Source") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Referral Source")].Text : string.Empty,
                            ReferringProvider = columnIndexMap.ContainsKey("Referring Provider") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Referring Provider")].Text : string.Empty,
                            RenderingProvider = columnIndexMap.ContainsKey("Rendering Provider") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Rendering Provider")].Text : string.Empty,
                            ResponsiblePayer = columnIndexMap.ContainsKey("Responsible Payer") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Responsible Payer")].Text : string.Empty,
                            ResponsiblePayerPhoneNumber = columnIndexMap.ContainsKey("Responsible Payer Phone Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Responsible Payer Phone Number")].Text : string.Empty,
                            SalesRep = columnIndexMap.ContainsKey("Sales Rep") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Sales Rep")].Text : string.Empty,
                            SecondaryAccountStatus = columnIndexMap.ContainsKey("Secondary Account Status") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Account Status")].Text : string.Empty,
                            SecondaryBilled = columnIndexMap.ContainsKey("Secondary Billed") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Billed")].Text : string.Empty,
                            SecondaryClaimID = columnIndexMap.ContainsKey("Secondary Claim ID") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Claim ID")].Text : string.Empty,
                            SecondaryInsuranceID = columnIndexMap.ContainsKey("Secondary Insurance ID") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Insurance ID")].Text : string.Empty,
                            SecondaryLatestClaimNote = columnIndexMap.ContainsKey("Secondary Latest Claim Note") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Latest Claim Note")].Text : string.Empty,
                            SecondaryLatestClaimNoteDate = columnIndexMap.ContainsKey("Secondary Latest Claim Note Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Latest Claim Note Date")].Text : string.Empty,
                            SecondaryLatestClaimNoteUser = columnIndexMap.ContainsKey("Secondary Latest Claim Note User") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Latest Claim Note User")].Text : string.Empty,
                            SecondaryPayerClass = columnIndexMap.ContainsKey("Secondary Payer Class") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Class")].Text : string.Empty,
                            SecondaryPayerGroupName = columnIndexMap.ContainsKey("Secondary Payer Group Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Group Name")].Text : string.Empty,
                            SecondaryPayerName = columnIndexMap.ContainsKey("Secondary Payer Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Name")].Text : string.Empty,
                            SecondaryPayerType = columnIndexMap.ContainsKey("Secondary Payer Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Type")].Text : string.Empty,
                            SecondaryPayerGroupNumber = columnIndexMap.ContainsKey("Secondary Payer Group Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Group Number")].Text : string.Empty,
                            SecondaryPayerPhoneNumber = columnIndexMap.ContainsKey("Secondary Payer Phone Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Phone Number")].Text : string.Empty,
                            SecondarySubscriberName = columnIndexMap.ContainsKey("Secondary Subscriber Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Subscriber Name")].Text : string.Empty,
                            ServicingProvider = columnIndexMap.ContainsKey("Servicing Provider") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Servicing Provider")].Text : string.Empty,
                            TotalBalance = columnIndexMap.ContainsKey("Total Balance") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Total Balance")].Text.Replace("$", "") : string.Empty,
                            TotalPayment = columnIndexMap.ContainsKey("Total Payment") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Total Payment")].Text.Replace("$", "") : string.Empty,
                            Units = columnIndexMap.ContainsKey("Units") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Units")].Text : string.Empty,
                            WriteOff = columnIndexMap.ContainsKey("Write Off") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Write Off")].Text.Replace("$", "") : string.Empty,
                            POS = columnIndexMap.ContainsKey("POS") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("POS")].Text : string.Empty,
                            MER = columnIndexMap.ContainsKey("MER") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("MER")].Text.Replace("$", "").ToDecimal() : decimal.Zero,
                            PatientName = columnIndexMap.ContainsKey("Patient Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Name")].Text.ToString() : string.Empty,
                            TotalRVU = columnIndexMap.ContainsKey("Total RVU") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Total RVU")].Text.ToString() : string.Empty,
                            WorkRVU = columnIndexMap.ContainsKey("Work RVU") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Work RVU")].Text.ToString() : string.Empty,
                            ExpectedAmount = columnIndexMap.ContainsKey("Expected Amount") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Expected Amount")].Text.ToString() : string.Empty,
                            PercentageOfExpected = columnIndexMap.ContainsKey("% of Expected") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("% of Expected")].Text.ToString() : string.Empty,
                            MedicareAllowedAmount = columnIndexMap.ContainsKey("Medicare Allowed Amount") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Medicare Allowed Amount")].Text.ToString() : string.Empty,
                            PercentageOfMedicare = columnIndexMap.ContainsKey("% of Medicare") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("% of Medicare")].Text.ToString() : string.Empty,
                            LastStatementDate = columnIndexMap.ContainsKey("Last Statement Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Last Statement Date")].Text.ToString() : string.Empty,
                            InsuranceAgingDate = columnIndexMap.ContainsKey("Insurance Aging Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Insurance Aging Date")].Text.ToString() : string.Empty,
                            PatientAgingDate = columnIndexMap.ContainsKey("Patient Aging Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Aging Date")].Text.ToString() : string.Empty,
                            ARAgingByCreatedDate = columnIndexMap.ContainsKey("AR Aging by Created Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("AR Aging by Created Date")].Text.ToString() : string.Empty,
                            ARAgingByServiceDate = columnIndexMap.ContainsKey("AR Aging by Service Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("AR Aging by Service Date")].Text.ToString() : string.Empty,
                            PlaceOfService = columnIndexMap.ContainsKey("Place of Service") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Place of Service")].Text.ToString() : string.Empty,
                            ZipCode = zipCodeColumnName != null ? worksheet.Cells[row, columnIndexMap[zipCodeColumnName]].Text : string.Empty,
                            State = columnIndexMap.ContainsKey("State") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("State")].Text.ToString() : string.Empty,
                            CreatedBy = currentUser.Id,
                            CreatedAt = DateTime.UtcNow,
                            AgingBucket = 0,
                            UpdatedAt = null,
                            UpdatedBy = null,
                            IsDeleted = false,
                        };
                        // A failure while applying rules is logged and the row is still kept, with
                        // whatever RuleID it already had.
                        try
                        {
                            #region Apply rules for Claim Configurations             
                            // Division modules check the rules only against rows of their own
                            // division. Rows from the other division keep their default RuleID.
                            // Patient modules never check the rules here.
                            if (!isPATARD1 && ((isInsARD1 && claim.PracticeDivision.ToLower() == "d1") || (isInsARD2 && claim.PracticeDivision.ToLower() == "d2")))
                            {
                                // The row is re-read from the worksheet by header name. Rule
                                // fields therefore refer to file columns, not ARModel properties.
                                ApplyClaimConfigurationRulesNew(result.Value.Data, worksheet, columnIndexMap, claim, row, isInsARD1, isInsARD2);
                            }
                            else if (!isPATARD1 && !isInsARD1 && !isInsARD2) { ApplyClaimConfigurationRulesNew(result.Value.Data, worksheet, columnIndexMap, claim, row, isInsARD1, isInsARD2); }
                            #endregion
                        }
                        catch (Exception ex)
                        { _logger.LogError(ex.InnerException?.Message ?? ex.Message); }

                        // A non-empty ruleID keeps only the rows routed to that rule. This runs
                        // after rule assignment, so the order of these steps matters.
                        if (ruleID != Guid.Empty && claim.RuleID != ruleID) { continue; }
                        // Grouping by ChargeID: if the file has no "Charge ID" column, every row
                        // shares the empty key and all rows collapse into one claim.
                        arModelList.TryGetValue(claim.ChargeID, out List<ARModel> arModels);
                        // TryGetValue leaves arModels null when the key is new. Rows with Charge
                        // IDs A, B, A, in that order, give A → [row 1, row 3] and B → [row 2].
                        // Each list keeps file order, which is also the order of the service lines
                        // built later.
                        if (arModels != null) { arModels.Add(claim); }
                        else { arModelList.Add(claim.ChargeID, new List<ARModel>(1) { claim }); }
                    }
                    catch (Exception ex)
                    {
                        // Two entries are written per failed row: this fixed label and then the
                        // message. Neither includes the row number or the Charge ID.
                        _logger.LogError("ExcelParser > ParseAsync()");
                        _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                    }
                }
                // Claims are built only after all rows are read, because the totals need every
                // line of a charge.
                SetClaimObject(insuranceAR, arModelList, appModuleId);

                // These assignments clear only this method's local references. The worksheet
                // object the caller passed, and the package that owns it, are unaffected.
                worksheet = null; result = null; fieldValues = null;
                // Returns the same instance that SetClaimObject filled in place.
                return insuranceAR;
            }
            catch (Exception ex)
            {
                // The log entry carries only the message. The rethrow below carries the exception
                // and its stack trace to the caller.
                _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds one Claim per Charge ID group. Money fields are summed across the group.
        /// Descriptive fields come from one representative row. A group that fails is logged and
        /// left out.
        /// </summary>
        private InsuranceARRecords SetClaimObject(InsuranceARRecords insuranceARRecords, Dictionary<string, List<ARModel>> arModelList, Guid appModuleId)
        {
            // Money fields are summed across the group. For example, lines with Charge Amount
            // 100.00 and 50.00 give a claim ChargeAmount of 150.00, while PatientResponsibility
            // comes from the 100.00 line alone. For a one-line group, the Count > 1 test picks the
            // single value, which equals the sum of that one line, so both branches give the same
            // total.
            foreach (var dict in arModelList)
            {
                // OrderByDescending is a stable sort, so when amounts tie, the row that came first
                // in the file becomes the representative. Amounts 100, 250, 250 pick the first 250
                // row. A throw anywhere in this block drops the whole group, because the claim is
                // added only as its last step.
                try
                {
                    // The line with the largest charge amount (by value; the amount is still text
                    // here) is the representative.
                    var claim = dict.Value.OrderByDescending(p => p.ChargeAmount.ToDecimal()).FirstOrDefault();
                    // Fields that are not summed (for example PatientResponsibility, WriteOff,
                    // Units and dates) are taken from the representative row alone.
                    Claim claimSnapshot = new Claim
                    {
                        AppModuleId = appModuleId,
                        AccountType = claim.AccountType,
                        ClaimType = claim.ClaimType,
                        AgingBucket = claim.AgingBucket,
                        Appeal = claim.Appeal,
                        ARAgeByCreatedDate = claim.ARAgebyCreatedDate,
                        ARAgeByServiceDate = claim.ARAgebyServiceDate,
                        ARType = claim.ARType,
                        AssignedMember = claim.AssignedMember,
                        BillingProvider = claim.BillingProvider,
                        ChargeAmount = dict.Value.Count > 1 ? dict.Value.Sum(p => p.ChargeAmount.ToDecimal()) : claim.ChargeAmount.ToDecimal(),
                        ChargeID = claim.ChargeID,
                        ChartNumber = claim.ChartNumber,
                        ClaimID = claim.PrimaryClaimID.ToInt(),
                        InsuranceBalance = dict.Value.Count > 1 ? dict.Value.Sum(p => p.InsuranceBalance.ToDecimal()) : claim.InsuranceBalance.ToDecimal(),
                        InsurancePayment = dict.Value.Count > 1 ? dict.Value.Sum(p => p.InsurancePayment.ToDecimal()) : claim.InsurancePayment.ToDecimal(),
                        POS = claim.POS,
                        PayerTypeId = claim.PayerTypeId,
                        PayerType = claim.PayerType,
                        PatientBalance = dict.Value.Count > 1 ? dict.Value.Sum(p => p.PatientBalance.ToDecimal()) : claim.PatientBalance.ToDecimal(),
                        PatientPayment = dict.Value.Count > 1 ? dict.Value.Sum(p => p.PatientPayment.ToDecimal()) : claim.PatientPayment.ToDecimal(),
                        PatientResponsibility = claim.PatientResponsibility.ToDecimal(),
                        PatientPreferredPhoneNumber = claim.PatientPreferredPhoneNumber,
                        CreatedAt = claim.CreatedAt,
                        CreatedBy = claim.CreatedBy,
                        CreatedDate = claim.CreatedDate.ToDateTime(),
                        DateOfService = claim.DateofService.ToDateTime(),
                        DiagnosisCode1 = claim.DiagnosisCode1,
                        DiagnosisCode2 = claim.DiagnosisCode2,
                        DiagnosisCode3 = claim.DiagnosisCode3,
                        DiagnosisCode4 = claim.DiagnosisCode4,
                        GuarantorName = claim.GuarantorName,
                        LocationName = claim.LocationName,
                        MER = dict.Value.Count > 1 ? dict.Value.Sum(p => p.MER) : claim.MER,
                        Modifier1 = claim.Modifier1,
                        Modifier2 = claim.Modifier2,
                        Modifier3 = claim.Modifier3,
                        Modifier4 = claim.Modifier4,
                        NetworkId = claim.NetworkId,
                        Adjustment = dict.Value.Count > 1 ? dict.Value.Sum(p => p.Adjustment.ToDecimal()) : claim.Adjustment.ToDecimal(),
                        PatientDateOfBirth = claim.PatientDateofBirth,
                        PatientEmail = claim.PatientEmail,
                        PatientGender = claim.PatientGender,
                        PatientName = claim.PatientName,
                        PracticeDivision = claim.PracticeDivision,
                        PracticeName = claim.PracticeName,
                        OverPayment = dict.Value.Count > 1 ? dict.Value.Sum(p => p.OverPayment.ToDecimal()) : claim.OverPayment.ToDecimal(),
                        PrimaryClaimID = claim.PrimaryClaimID.ToLong(),
                        PrimaryInsuranceID = claim.PrimaryInsuranceID,
                        PrimaryLatestClaimNote = claim.PrimaryLatestClaimNote,
                        PrimaryLatestClaimNoteDate = claim.PrimaryLatestClaimNoteDate.ToDateTime(),
                        PrimaryLatestClaimNoteUser = claim.PrimaryLatestClaimNoteUser,
                        PrimaryPayerClass = claim.PrimaryPayerClass,
                        PrimaryPayerGroupName = claim.PrimaryPayerGroupName,
                        PrimaryPayerGroupNumber = claim.PrimaryPayerGroupNumber,
                        PrimaryPayerName = claim.PrimaryPayerName,
                        PrimaryPayerPhoneNumber = claim.PrimaryPayerPhoneNumber,
                        PrimaryPayerType = claim.PrimaryPayerType,
                        PrimarySubscriberName = claim.PrimarySubscriberName,
                        ProcedureCode = claim.ProcedureCode,
                        ReferralSource = claim.ReferralSource,
                        ReferringProvider = claim.ReferringProvider,
                        RenderingProvider = claim.RenderingProvider,
                        ResponsiblePayer = claim.ResponsiblePayer,
                        ResponsiblePayerPhoneNumber = claim.ResponsiblePayerPhoneNumber,
                        RuleID = claim.RuleID,
                        SalesRep = claim.SalesRep,
                        SecondaryAccountStatus = claim.SecondaryAccountStatus,
                        SecondaryBilled = claim.SecondaryBilled,
                        SecondaryClaimID = claim.SecondaryClaimID.ToLong(),
                        SecondaryInsuranceID = claim.SecondaryInsuranceID,
                        SecondaryLatestClaimNote = claim.SecondaryLatestClaimNote,
                        SecondaryLatestClaimNoteDate = claim.SecondaryLatestClaimNoteDate.ToDateTime(),
                        SecondaryLatestClaimNoteUser = claim.SecondaryLatestClaimNoteUser,
                        SecondaryPayerClass = claim.SecondaryPayerClass,
                        SecondaryPayerGroupName = claim.SecondaryPayerGroupName,
                        SecondaryPayerGroupNumber = claim.SecondaryPayerGroupNumber,
                        SecondaryPayerName = claim.SecondaryPayerName,
                        SecondaryPayerPhoneNumber = claim.SecondaryPayerPhoneNumber,
                        SecondaryPayerType = claim.SecondaryPayerType,
                        SecondarySubscriberName = claim.SecondarySubscriberName,
                        ServiceType = claim.ServiceType,
                        ServicingProvider = claim.ServicingProvider,
                        TenantId = _tenantProvider.GetCurrentTenantId(),
                        TotalBalance = dict.Value.Count > 1 ? dict.Value.Sum(p => p.TotalBalance.ToDecimal()) : claim.TotalBalance.ToDecimal(),
                        TotalPayment = dict.Value.Count > 1 ? dict.Value.Sum(p => p.TotalPayment.ToDecimal()) : claim.TotalPayment.ToDecimal(),
                        Units = claim.Units.ToInt(),
                        WriteOff = claim.WriteOff,
                        PlaceOfService = claim.PlaceOfService,
                        ZipCode = claim.ZipCode,
                        State = claim.State,
                        TotalRVU = claim.TotalRVU,
                        WorkRVU = claim.WorkRVU,
                        ExpectedAmount = claim.ExpectedAmount,
                        PercentageOfExpected = claim.PercentageOfExpected,
                        MedicareAllowedAmount = claim.MedicareAllowedAmount,
                        PercentageOfMedicare = claim.PercentageOfMedicare,
                        LastStatementDate = claim.LastStatementDate,
                        InsuranceAgingDate = claim.InsuranceAgingDate,
                        PatientAgingDate = claim.PatientAgingDate,
                        ARAgingByCreatedDate = claim.ARAgingByCreatedDate,
                        ARAgingByServiceDate = claim.ARAgingByServiceDate
                    };
                    // Every row in the group, the representative included, becomes a service line.
                    // A failed line is logged and skipped, and the claim is kept.
                    if (dict.Value is not null && dict.Value.Count > 0)
                    {
                        // Service lines are added in file order, so the representative is not
                        // necessarily first. Unlike the claim, each line keeps its own unsummed
                        // amounts and its Units text rather than a converted number.
                        foreach (var serviceLine in dict.Value)
                        {
                            // A failing line is dropped, but the claim keeps the remaining lines
                            // and its already-summed totals. Those totals were taken from every
                            // row before this loop, so they still include the dropped line's
                            // amounts.
                            try
                            {
                                // Each line converts its own text amounts and dates again,
                                // independently of the claim's sums. It copies the four modifiers
                                // into MOD1 to MOD4 and Procedure Code into CPT.
                                claimSnapshot.ServiceLines.Add(new ServiceLine
                                {
                                    ChargeAmount = serviceLine.ChargeAmount.ToDecimal(),
                                    ChargeId = serviceLine.ChargeID,
                                    InsuranceBalance = serviceLine.InsuranceBalance.ToDecimal(),
                                    InsurancePayment = serviceLine.InsurancePayment.ToDecimal(),
                                    MER = serviceLine.MER,
                                    CPT = serviceLine?.ProcedureCode ?? string.Empty,
                                    PatientBalance = serviceLine.PatientBalance.ToDecimal(),
                                    TotalBalance = serviceLine.TotalBalance.ToDecimal(),
                                    TotalPayment = serviceLine.TotalPayment.ToDecimal(),
                                    PatientPayment = serviceLine.PatientPayment.ToDecimal(),
                                    CreatedAt = serviceLine.CreatedAt,
                                    CreatedDate = serviceLine.CreatedDate.ToDateTime(),
                                    DateOfService = serviceLine.DateofService.ToDateTime(),
                                    MOD1 = serviceLine.Modifier1,
                                    MOD2 = serviceLine.Modifier2,
                                    MOD3 = serviceLine.Modifier3,
                                    MOD4 = serviceLine.Modifier4,
                                    POS = serviceLine.POS,
                                    PrimaryClaimId = serviceLine.PrimaryClaimID.ToLong(),
                                    TenantId = serviceLine.TenantId,
                                    Units = serviceLine.Units
                                });
                            }
                            catch (Exception ex)
                            {
                                // The label names the method and loop, so log readers can tell a
                                // service-line failure from a claim-level one.
                                _logger.LogError("ExcelParser > SetClaimObject() inner foreach loop for populating servicelines.");
                                _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                            }
                        }
                    }
                    // The claim is added even if some of its service lines failed.
                    insuranceARRecords.Claims.Add(claimSnapshot);
                }
                catch (Exception ex)
                {
                    // Reaching this handler drops the whole Charge ID group. The claim is added
                    // only as the last step of the try, so nothing partial is kept, and the next
                    // group is still processed.
                    _logger.LogError("ExcelParser > SetClaimObject() outer foreach loop to set Claim object..");
                    _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                }
            }
            // Returns the object it was given. ParseAsync ignores this value and relies on the
            // Claims collection of the object it already holds.
            return insuranceARRecords;
        }
        #region For MER File Parsing
        /// <summary>
        /// Variant for expected-reimbursement files. It uses the same column mapping and routing
        /// rules, but it has no payer-type or claim-list filter. The field values loaded here are
        /// used only to look up the payer type.
        /// </summary>
        public async Task<InsuranceARRecordsForMER> ParseForMERAsync(Stream stream, Guid ruleID, User currentUser, Guid appModuleId)
        {
            // As in the ParseAsync stream overload, the await inside this using scope keeps the
            // package alive until the inner parse has read every row.
            using var excelPackage = new ExcelPackage(stream);
            return await ParseForMERAsync(excelPackage.Workbook.Worksheets[0], ruleID, currentUser, appModuleId); // Assuming the Excel file has a single worksheet
        }

        /// <summary>
        /// Accepts a worksheet the caller already opened, and this method does not dispose it.
        /// Compared with ParseAsync, it takes no payerTypeIdList or unIdentifiedClaimIdList, folds
        /// the routing test into one condition, and builds ClaimSnapshotForMER objects through
        /// SetClaimObjectForMER.
        /// </summary>
        public async Task<InsuranceARRecordsForMER> ParseForMERAsync(ExcelWorksheet worksheet, Guid ruleID, User currentUser, Guid appModuleId)
        {
            // Failures outside the row loop are logged once and rethrown with their stack trace.
            // An empty sheet fails here, because its Dimension is null.
            try
            {
                #region Get Rules  
                // Same rule query as ParseAsync. The rule objects in this list have their detail
                // lists replaced by sorted copies each time a row is routed.
                var result = await _claimRepository.GetPagedClaimConfigurationRules(appModuleId: appModuleId, request: null, ruleId: null, userId: null, orderBy: 0, orderByDesc: true);
                #endregion

                #region ClaimConfigurationRulesV2
                // Loaded only to label rows with PayerType and PayerTypeId. An empty result makes
                // each row's payer object a newly constructed value rather than null, so PayerType
                // and PayerTypeId take that object's defaults.
                List<ClaimConfigurationRuleField> fieldValues = await _claimRepository.GetClaimConfigurationFieldDetail(string.Empty, appModuleId);

                // When the module resolves to neither division nor the patient module, the routing
                // test below sends every row to the rule matcher, whatever its Practice Division
                // text.
                var isInsARD1 = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.AR_D1_INS;
                var isInsARD2 = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.AR_D2_INS;

                // Under the patient module no row is routed, so a non-empty ruleID keeps a row
                // only when its starting RuleID already equals ruleID.
                var isPATARD1 = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.AR_D1_PAT;
                // Filled only by SetClaimObjectForMER, after all rows are read.
                var insuranceAR = new InsuranceARRecordsForMER();
                var payerType = string.Empty;
                var practiceDivision = string.Empty;
                // Groups by exact Charge ID text, as in ParseAsync. When the same rows survive,
                // the two parsers split a file into the same groups.
                var arModelList = new Dictionary<string, List<ARModel>>();

                var rowCount = worksheet.Dimension.Rows;
                var colCount = worksheet.Dimension.Columns;
                #endregion
                #region Map Index of Excel
                var columnIndexMap = new Dictionary<string, int>();
                var sb = new StringBuilder(string.Empty);
                for (int col = 1; col <= colCount; col++)
                {
                    var colName = worksheet.Cells[1, col].Text.Trim();
                    if (!string.IsNullOrEmpty(colName))
                    {
                        // Uses the indexer, not Add, so a repeated header overwrites instead of
                        // throwing.
                        columnIndexMap[colName] = col;
                        sb.AppendLine(colName);
                    }
                }
                #endregion

                // Data starts at row 2. Each row is skipped if blank, and is otherwise mapped,
                // routed, filtered by ruleID and grouped, in that order.
                for (var row = 2; row <= rowCount; row++) // Starting from row 2 assuming headers are in row 1
                {
                    // Whitespace-only rows are skipped, as in ParseAsync.
                    if (IsRowEmpty(worksheet, row, colCount)) { continue; }
                    // A throw anywhere below drops only this row. The log label in the handler
                    // reads ParseAsync, so failures from this method appear under that name.
                    try
                    {
                        #region other Irregular maping
                        // Lowercased as in ParseAsync, so a cell "D1" becomes "d1" and passes the
                        // lowercase division test.
                        practiceDivision = columnIndexMap.ContainsKey("Practice Division") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Practice Division")].Text.ToLower().Trim() : string.Empty;
                        // For the patient module, or a module with no division flag, a blank
                        // division stays empty.
                        if ((practiceDivision.Trim() == string.Empty) & isInsARD1) { practiceDivision = "D1"; }
                        else if ((practiceDivision.Trim() == string.Empty) & isInsARD2) { practiceDivision = "D2"; }
                        #endregion

                        #region with new rules
                        // Trimmed and lowercased, so " Commercial " matches a configured value
                        // "commercial".
                        payerType = columnIndexMap.ContainsKey("Payer Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Payer Type")].Text.ToLower().Trim() : string.Empty;
                        // Resolves PayerTypeId in the same way as ParseAsync. Here it only labels
                        // the row and never filters it.
                        var payerObj = fieldValues.Any() ? fieldValues.FirstOrDefault(p => p.FieldName.ToLower().Trim() == "payer type" && (p.ModuleId != null && p.ModuleId == appModuleId))?.ClaimConfigurationRuleFieldValues?.Where(p => p.FieldValue.ToLower().Trim() == payerType && (p.ModuleId != null && p.ModuleId == appModuleId)).FirstOrDefault() : new ClaimConfigurationRuleFieldValue();
                        #endregion
                        // This list also accepts a lowercase "zip" header, which the ParseAsync
                        // list does not.
                        string[] zipCodeList = { "Zip Code", "Zip", "Zipcode", "zip code", "zipcode", "zip" };
                        var zipCodeColumnName = zipCodeList.FirstOrDefault(k => columnIndexMap.ContainsKey(k));
                        #region Important Fields
                        // Built field for field like the ParseAsync mapping, with the same
                        // defaults for missing columns. RuleID is not set here and is written
                        // later only by the rule matcher.
                        var claim = new ARModel
                        {
                            PracticeDivision = practiceDivision,
                            PayerTypeId = payerObj?.Id,
                            PayerType = payerObj?.FieldValue,
                            AccountStatus = columnIndexMap.ContainsKey("Account Status") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Account Status")].Text : string.Empty,
                            AccountType = columnIndexMap.ContainsKey("Account Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Account Type")].Text : string.Empty,
                            ClaimType = columnIndexMap.ContainsKey("Claim Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Claim Type")].Text : string.Empty,
                            Adjustment = columnIndexMap.ContainsKey("Adjustment") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Adjustment")].Text : string.Empty,
                            Appeal = columnIndexMap.ContainsKey("Appeal") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Appeal")].Text : string.Empty,
                            ARAgebyCreatedDate = columnIndexMap.ContainsKey("AR Age by Created Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("AR Age by Created Date")].Text : string.Empty,
                            ARAgebyServiceDate = columnIndexMap.ContainsKey("AR Age by Service Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("AR Age by Service Date")].Text : string.Empty,
                            ARType = columnIndexMap.ContainsKey("AR Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("AR Type")].Text : string.Empty,
                            BillingProvider = columnIndexMap.ContainsKey("Billing Provider") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Billing Provider")].Text : string.Empty,
                            ChargeAmount = columnIndexMap.ContainsKey("Charge Amount") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Charge Amount")].Text.Replace("$", "") : string.Empty,
                            ChargeID = columnIndexMap.ContainsKey("Charge ID") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Charge ID")].Text : string.Empty,
                            ChartNumber = columnIndexMap.ContainsKey("Chart Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Chart Number")].Text : string.Empty,
                            CreatedDate = columnIndexMap.ContainsKey("Created Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Created Date")].Text : string.Empty,
                            DateofService = columnIndexMap.ContainsKey("Date of Service") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Date of Service")].Text : string.Empty,
                            DiagnosisCode1 = columnIndexMap.ContainsKey("Diagnosis Code 1") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Diagnosis Code 1")].Text : string.Empty,
                            DiagnosisCode2 = columnIndexMap.ContainsKey("Diagnosis Code 2") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Diagnosis Code 2")].Text : string.Empty,
                            DiagnosisCode3 = columnIndexMap.ContainsKey("Diagnosis Code 3") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Diagnosis Code 3")].Text : string.Empty,
                            DiagnosisCode4 = columnIndexMap.ContainsKey("Diagnosis Code 4") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Diagnosis Code 4")].Text : string.Empty,
                            GuarantorName = columnIndexMap.ContainsKey("Guarantor Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Guarantor Name")].Text : string.Empty,
                            InsuranceBalance = columnIndexMap.ContainsKey("Insurance Balance") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Insurance Balance")].Text.Replace("$", "") : string.Empty,
                            InsurancePayment = columnIndexMap.ContainsKey("Insurance Payment") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Insurance Payment")].Text.Replace("$", "") : string.Empty,
                            LocationName = columnIndexMap.ContainsKey("Location Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Location Name")].Text : string.Empty,
                            Modifier1 = columnIndexMap.ContainsKey("Modifier 1") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Modifier 1")].Text : string.Empty,
                            Modifier2 = columnIndexMap.ContainsKey("Modifier 2") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Modifier 2")].Text : string.Empty,
                            Modifier3 = columnIndexMap.ContainsKey("Modifier 3") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Modifier 3")].Text : string.Empty,
                            Modifier4 = columnIndexMap.ContainsKey("Modifier 4") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Modifier 4")].Text : string.Empty,
                            OverPayment = columnIndexMap.ContainsKey("Over Payment") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Over Payment")].Text.Replace("$", "") : string.Empty,
                            PatientBalance = columnIndexMap.ContainsKey("Patient Balance") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Balance")].Text.Replace("$", "") : string.Empty,
                            PatientDateofBirth = columnIndexMap.ContainsKey("Patient Date of Birth") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Date of Birth")].Text.ToDateTime() : DateTime.MinValue,
                            PatientEmail = columnIndexMap.ContainsKey("Patient Email") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Email")].Text : string.Empty,
                            PatientGender = columnIndexMap.ContainsKey("Patient Gender") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Gender")].Text : string.Empty,
                            PatientPayment = columnIndexMap.ContainsKey("Patient Payment") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Payment")].Text.Replace("$", "") : string.Empty,
                            PatientPreferredPhoneNumber = columnIndexMap.ContainsKey("Patient Preferred Phone Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Preferred Phone Number")].Text : string.Empty,
                            PatientResponsibility = columnIndexMap.ContainsKey("Patient Responsibility") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Responsibility")].Text.Replace("$", "") : string.Empty,
                            PracticeName = columnIndexMap.ContainsKey("Practice Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Practice Name")].Text : string.Empty,
                            PrimaryClaimID = columnIndexMap.ContainsKey("Primary Claim ID") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Claim ID")].Text : string.Empty,
                            PrimaryInsuranceID = columnIndexMap.ContainsKey("Primary Insurance ID") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Insurance ID")].Text : string.Empty,
                            PrimaryLatestClaimNote = columnIndexMap.ContainsKey("Primary Latest Claim Note") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Latest Claim Note")].Text : string.Empty,
                            PrimaryLatestClaimNoteDate = columnIndexMap.ContainsKey("Primary Latest Claim Note Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Latest Claim Note Date")].Text : null,
                            PrimaryLatestClaimNoteUser = columnIndexMap.ContainsKey("Primary Latest Claim Note User") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Latest Claim Note User")].Text : string.Empty,
                            PrimaryPayerClass = columnIndexMap.ContainsKey("Primary Payer Class") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Class")].Text : string.Empty,
                            PrimaryPayerGroupName = columnIndexMap.ContainsKey("Primary Payer Group Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Group Name")].Text : string.Empty,
                            PrimaryPayerGroupNumber = columnIndexMap.ContainsKey("Primary Payer Group Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Group Number")].Text : string.Empty,
                            PrimaryPayerName = columnIndexMap.ContainsKey("Primary Payer Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Name")].Text : string.Empty,
                            PrimaryPayerPhoneNumber = columnIndexMap.ContainsKey("Primary Payer Phone Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Phone Number")].Text : string.Empty,
                            PrimaryPayerType = columnIndexMap.ContainsKey("Primary Payer Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Payer Type")].Text : string.Empty,
                            PrimarySubscriberName = columnIndexMap.ContainsKey("Primary Subscriber Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Primary Subscriber Name")].Text : string.Empty,
                            ProcedureCode = columnIndexMap.ContainsKey("Procedure Code") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Procedure Code")].Text : string.Empty,
                            ReferralSource = columnIndexMap.ContainsKey("Referral Source") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Referral Source")].Text : string.Empty,
                            ReferringProvider = columnIndexMap.ContainsKey("Referring Provider") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Referring Provider")].Text : string.Empty,
                            RenderingProvider = columnIndexMap.ContainsKey("Rendering Provider") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Rendering Provider")].Text : string.Empty,
                            ResponsiblePayer = columnIndexMap.ContainsKey("Responsible Payer") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Responsible Payer")].Text : string.Empty,
                            ResponsiblePayerPhoneNumber = columnIndexMap.ContainsKey("Responsible Payer Phone Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Responsible Payer Phone Number")].Text : string.Empty,
                            SalesRep = columnIndexMap.ContainsKey("Sales Rep") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Sales Rep")].Text : string.Empty,
                            SecondaryAccountStatus = columnIndexMap.ContainsKey("Secondary Account Status") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Account Status")].Text : string.Empty,
                            SecondaryBilled = columnIndexMap.ContainsKey("Secondary Billed") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Billed")].Text : string.Empty,
                            SecondaryClaimID = columnIndexMap.ContainsKey("Secondary Claim ID") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Claim ID")].Text : string.Empty,
                            SecondaryInsuranceID = columnIndexMap.ContainsKey("Secondary Insurance ID") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Insurance ID")].Text : string.Empty,
                            SecondaryLatestClaimNote = columnIndexMap.ContainsKey("Secondary Latest Claim Note") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Latest Claim Note")].Text : string.Empty,
                            SecondaryLatestClaimNoteDate = columnIndexMap.ContainsKey("Secondary Latest Claim Note Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Latest Claim Note Date")].Text : string.Empty,
                            SecondaryLatestClaimNoteUser = columnIndexMap.ContainsKey("Secondary Latest Claim Note User") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Latest Claim Note User")].Text : string.Empty,
                            SecondaryPayerClass = columnIndexMap.ContainsKey("Secondary Payer Class") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Class")].Text : string.Empty,
                            SecondaryPayerGroupName = columnIndexMap.ContainsKey("Secondary Payer Group Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Group Name")].Text : string.Empty,
                            SecondaryPayerName = columnIndexMap.ContainsKey("Secondary Payer Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Name")].Text : string.Empty,
                            SecondaryPayerType = columnIndexMap.ContainsKey("Secondary Payer Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Type")].Text : string.Empty,
                            SecondaryPayerGroupNumber = columnIndexMap.ContainsKey("Secondary Payer Group Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Group Number")].Text : string.Empty,
                            SecondaryPayerPhoneNumber = columnIndexMap.ContainsKey("Secondary Payer Phone Number") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Payer Phone Number")].Text : string.Empty,
                            SecondarySubscriberName = columnIndexMap.ContainsKey("Secondary Subscriber Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Secondary Subscriber Name")].Text : string.Empty,
                            ServicingProvider = columnIndexMap.ContainsKey("Servicing Provider") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Servicing Provider")].Text : string.Empty,
                            TotalBalance = columnIndexMap.ContainsKey("Total Balance") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Total Balance")].Text.Replace("$", "") : string.Empty,
                            TotalPayment = columnIndexMap.ContainsKey("Total Payment") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Total Payment")].Text.Replace("$", "") : string.Empty,
                            Units = columnIndexMap.ContainsKey("Units") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Units")].Text : string.Empty,
                            WriteOff = columnIndexMap.ContainsKey("Write Off") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Write Off")].Text.Replace("$", "") : string.Empty,
                            POS = columnIndexMap.ContainsKey("POS") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("POS")].Text : string.Empty,
                            MER = columnIndexMap.ContainsKey("MER") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("MER")].Text.Replace("$", "").ToDecimal() : decimal.Zero,
                            PatientName = columnIndexMap.ContainsKey("Patient Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Name")].Text.ToString() : string.Empty,
                            TotalRVU = columnIndexMap.ContainsKey("Total RVU") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Total RVU")].Text.ToString() : string.Empty,
                            WorkRVU = columnIndexMap.ContainsKey("Work RVU") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Work RVU")].Text.ToString() : string.Empty,
                            ExpectedAmount = columnIndexMap.ContainsKey("Expected Amount") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Expected Amount")].Text.ToString() : string.Empty,
                            PercentageOfExpected = columnIndexMap.ContainsKey("% of Expected") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("% of Expected")].Text.ToString() : string.Empty,
                            MedicareAllowedAmount = columnIndexMap.ContainsKey("Medicare Allowed Amount") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Medicare Allowed Amount")].Text.ToString() : string.Empty,
                            PercentageOfMedicare = columnIndexMap.ContainsKey("% of Medicare") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("% of Medicare")].Text.ToString() : string.Empty,
                            LastStatementDate = columnIndexMap.ContainsKey("Last Statement Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Last Statement Date")].Text.ToString() : string.Empty,
                            InsuranceAgingDate = columnIndexMap.ContainsKey("Insurance Aging Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Insurance Aging Date")].Text.ToString() : string.Empty,
                            PatientAgingDate = columnIndexMap.ContainsKey("Patient Aging Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Patient Aging Date")].Text.ToString() : string.Empty,
                            ARAgingByCreatedDate = columnIndexMap.ContainsKey("AR Aging by Created Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("AR Aging by Created Date")].Text.ToString() : string.Empty,
                            ARAgingByServiceDate = columnIndexMap.ContainsKey("AR Aging by Service Date") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("AR Aging by Service Date")].Text.ToString() : string.Empty,
                            ZipCode = zipCodeColumnName != null ? worksheet.Cells[row, columnIndexMap[zipCodeColumnName]].Text : string.Empty,
                            State = columnIndexMap.ContainsKey("State") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("State")].Text.ToString() : string.Empty,
                            CreatedBy = currentUser.Id,
                            CreatedAt = DateTime.UtcNow,
                            AgingBucket = 0,
                            UpdatedAt = null,
                            UpdatedBy = null,
                            IsDeleted = false
                        };
                        #endregion
                        // The rules are applied to the same rows as in ParseAsync, a failure logged and the row kept.
                        try
                        {
                            // Example outcomes: under a D1 module, division "d2" is not routed.
                            // Under a D2 module, a blank division cell defaults to "D2" and is
                            // routed. With no module flag, every row is routed whatever its
                            // division. Under the patient module, no row is routed.
                            if (!isPATARD1 && ((!isInsARD1 && !isInsARD2) || (isInsARD1 && claim.PracticeDivision.ToLower() == "d1") || (isInsARD2 && claim.PracticeDivision.ToLower() == "d2")))
                                ApplyClaimConfigurationRulesNew(result.Value.Data, worksheet, columnIndexMap, claim, row, isInsARD1, isInsARD2);
                        }
                        catch (Exception ex)
                        { _logger.LogError(ex.InnerException?.Message ?? ex.Message); }
                        #region check for segregation
                        // A non-empty ruleID keeps only the rows routed to that rule.
                        if (ruleID != Guid.Empty && claim.RuleID != ruleID) { continue; }
                        #endregion
                        // Groups lines under their Charge ID, as in ParseAsync.
                        arModelList.TryGetValue(claim.ChargeID, out List<ARModel> arModels);
                        // A new key gets a one-element list, so SetClaimObjectForMER never sees an
                        // empty group.
                        if (arModels != null) { arModels.Add(claim); }
                        else { arModelList.Add(claim.ChargeID, new List<ARModel>(1) { claim }); }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("ExcelParser > ParseAsync()");
                        _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                    }
                }
                // Fills insuranceAR in place. The returned reference is the same object and is not
                // used here.
                SetClaimObjectForMER(insuranceAR, arModelList, appModuleId);
                // Clears only local references. The worksheet passed in stays usable for the
                // caller.
                worksheet = null; result = null; fieldValues = null;
                return insuranceAR;
            }
            catch (Exception ex)
            {
                // One log entry is written, then the original exception propagates with its stack
                // trace.
                _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same grouping and summing as SetClaimObject. Here ChargeID is converted to a number on
        /// the claim, while service lines keep the text.
        /// </summary>
        private InsuranceARRecordsForMER SetClaimObjectForMER(InsuranceARRecordsForMER insuranceARRecords, Dictionary<string, List<ARModel>> arModelList, Guid appModuleId)
        {
            // Each group becomes one ClaimSnapshotForMER. Groups are independent, so a failure in
            // one does not stop the rest.
            foreach (var dict in arModelList)
            {
                // A throw drops this group's snapshot entirely, because the snapshot is added only
                // as the last step of this block.
                try
                {
                    // The representative row is the one with the largest ChargeAmount value, as in
                    // SetClaimObject.
                    var claim = dict.Value.OrderByDescending(p => p.ChargeAmount.ToDecimal()).FirstOrDefault();
                    // Unlike Claim, this snapshot sets no AppModuleId and none of the RVU,
                    // expected-amount, Medicare, statement or aging-date fields, although the rows
                    // carry them.
                    ClaimSnapshotForMER claimSnapshot = new()
                    {
                        AccountType = claim.AccountType,
                        ClaimType = claim.ClaimType,
                        AgingBucket = claim.AgingBucket,
                        Appeal = claim.Appeal,
                        ARAgeByCreatedDate = claim.ARAgebyCreatedDate,
                        ARAgeByServiceDate = claim.ARAgebyServiceDate,
                        ARType = claim.ARType,
                        AssignedMember = claim.AssignedMember,
                        BillingProvider = claim.BillingProvider,
                        ChargeAmount = dict.Value.Count > 1 ? dict.Value.Sum(p => p.ChargeAmount.ToDecimal()) : claim.ChargeAmount.ToDecimal(),
                        ChargeID = claim.ChargeID.ToLong(),
                        ChartNumber = claim.ChartNumber,
                        ClaimID = claim.PrimaryClaimID.ToInt(),
                        InsuranceBalance = dict.Value.Count > 1 ? dict.Value.Sum(p => p.InsuranceBalance.ToDecimal()) : claim.InsuranceBalance.ToDecimal(),
                        InsurancePayment = dict.Value.Count > 1 ? dict.Value.Sum(p => p.InsurancePayment.ToDecimal()) : claim.InsurancePayment.ToDecimal(),
                        POS = claim.POS,
                        PayerTypeId = claim.PayerTypeId,
                        PayerType = claim.PayerType,
                        PatientBalance = dict.Value.Count > 1 ? dict.Value.Sum(p => p.PatientBalance.ToDecimal()) : claim.PatientBalance.ToDecimal(),
                        PatientPayment = dict.Value.Count > 1 ? dict.Value.Sum(p => p.PatientPayment.ToDecimal()) : claim.PatientPayment.ToDecimal(),
                        PatientResponsibility = claim.PatientResponsibility.ToDecimal(),
                        PatientPreferredPhoneNumber = claim.PatientPreferredPhoneNumber,
                        CreatedAt = claim.CreatedAt,
                        CreatedBy = claim.CreatedBy,
                        CreatedDate = claim.CreatedDate.ToDateTime(),
                        DateOfService = claim.DateofService.ToDateTime(),
                        DiagnosisCode1 = claim.DiagnosisCode1,
                        DiagnosisCode2 = claim.DiagnosisCode2,
                        DiagnosisCode3 = claim.DiagnosisCode3,
                        DiagnosisCode4 = claim.DiagnosisCode4,
                        GuarantorName = claim.GuarantorName,
                        LocationName = claim.LocationName,
                        MER = dict.Value.Count > 1 ? dict.Value.Sum(p => p.MER) : claim.MER,
                        Modifier1 = claim.Modifier1,
                        Modifier2 = claim.Modifier2,
                        Modifier3 = claim.Modifier3,
                        Modifier4 = claim.Modifier4,
                        NetworkId = claim.NetworkId,
                        Adjustment = dict.Value.Count > 1 ? dict.Value.Sum(p => p.Adjustment.ToDecimal()) : claim.Adjustment.ToDecimal(),
                        PatientDateOfBirth = claim.PatientDateofBirth,
                        PatientEmail = claim.PatientEmail,
                        PatientGender = claim.PatientGender,
                        PatientName = claim.PatientName,
                        PracticeDivision = claim.PracticeDivision,
                        PracticeName = claim.PracticeName,
                        OverPayment = dict.Value.Count > 1 ? dict.Value.Sum(p => p.OverPayment.ToDecimal()) : claim.OverPayment.ToDecimal(),
                        PrimaryClaimID = claim.PrimaryClaimID.ToLong(),
                        PrimaryInsuranceID = claim.PrimaryInsuranceID,
                        PrimaryLatestClaimNote = claim.PrimaryLatestClaimNote,
                        PrimaryLatestClaimNoteDate = claim.PrimaryLatestClaimNoteDate.ToDateTime(),
                        PrimaryLatestClaimNoteUser = claim.PrimaryLatestClaimNoteUser,
                        PrimaryPayerClass = claim.PrimaryPayerClass,
                        PrimaryPayerGroupName = claim.PrimaryPayerGroupName,
                        PrimaryPayerGroupNumber = claim.PrimaryPayerGroupNumber,
                        PrimaryPayerName = claim.PrimaryPayerName,
                        PrimaryPayerPhoneNumber = claim.PrimaryPayerPhoneNumber,
                        PrimaryPayerType = claim.PrimaryPayerType,
                        PrimarySubscriberName = claim.PrimarySubscriberName,
                        ProcedureCode = claim.ProcedureCode,
                        ReferralSource = claim.ReferralSource,
                        ReferringProvider = claim.ReferringProvider,
                        RenderingProvider = claim.RenderingProvider,
                        ResponsiblePayer = claim.ResponsiblePayer,
                        ResponsiblePayerPhoneNumber = claim.ResponsiblePayerPhoneNumber,
                        RuleID = claim.RuleID,
                        SalesRep = claim.SalesRep,
                        SecondaryAccountStatus = claim.SecondaryAccountStatus,
                        SecondaryBilled = claim.SecondaryBilled,
                        SecondaryClaimID = claim.SecondaryClaimID.ToLong(),
                        SecondaryInsuranceID = claim.SecondaryInsuranceID,
                        SecondaryLatestClaimNote = claim.SecondaryLatestClaimNote,
                        SecondaryLatestClaimNoteDate = claim.SecondaryLatestClaimNoteDate.ToDateTime(),
                        SecondaryLatestClaimNoteUser = claim.SecondaryLatestClaimNoteUser,
                        SecondaryPayerClass = claim.SecondaryPayerClass,
                        SecondaryPayerGroupName = claim.SecondaryPayerGroupName,
                        SecondaryPayerGroupNumber = claim.SecondaryPayerGroupNumber,
                        SecondaryPayerName = claim.SecondaryPayerName,
                        SecondaryPayerPhoneNumber = claim.SecondaryPayerPhoneNumber,
                        SecondaryPayerType = claim.SecondaryPayerType,
                        SecondarySubscriberName = claim.SecondarySubscriberName,
                        ServiceType = claim.ServiceType,
                        ServicingProvider = claim.ServicingProvider,
                        TenantId = _tenantProvider.GetCurrentTenantId(),
                        TotalBalance = dict.Value.Count > 1 ? dict.Value.Sum(p => p.TotalBalance.ToDecimal()) : claim.TotalBalance.ToDecimal(),
                        TotalPayment = dict.Value.Count > 1 ? dict.Value.Sum(p => p.TotalPayment.ToDecimal()) : claim.TotalPayment.ToDecimal(),
                        Units = claim.Units.ToInt(),
                        WriteOff = claim.WriteOff,
                        PlaceOfService = claim.PlaceOfService,
                        ZipCode = claim.ZipCode,
                        State = claim.State
                    };
                    // Every group list is created holding one row, so this test passes for each
                    // group built by ParseForMERAsync.
                    if (dict.Value is not null && dict.Value.Count > 0)
                    {
                        // Lines follow file order within the group, not the representative-first
                        // order.
                        foreach (var serviceLine in dict.Value)
                        {
                            // A failing line is skipped. The snapshot's totals, already summed
                            // from every row, still include its amounts.
                            try
                            {
                                // The target-typed new() builds the element type of ServiceLines.
                                // Its fields mirror the ServiceLine built in SetClaimObject.
                                claimSnapshot.ServiceLines.Add(new()
                                {
                                    ChargeAmount = serviceLine.ChargeAmount.ToDecimal(),
                                    InsuranceBalance = serviceLine.InsuranceBalance.ToDecimal(),
                                    InsurancePayment = serviceLine.InsurancePayment.ToDecimal(),
                                    MER = serviceLine.MER,
                                    CPT = serviceLine?.ProcedureCode ?? string.Empty,
                                    PatientBalance = serviceLine.PatientBalance.ToDecimal(),
                                    TotalBalance = serviceLine.TotalBalance.ToDecimal(),
                                    TotalPayment = serviceLine.TotalPayment.ToDecimal(),
                                    PatientPayment = serviceLine.PatientPayment.ToDecimal(),
                                    CreatedAt = serviceLine.CreatedAt,
                                    CreatedDate = serviceLine.CreatedDate.ToDateTime(),
                                    DateOfService = serviceLine.DateofService.ToDateTime(),
                                    MOD1 = serviceLine.Modifier1,
                                    MOD2 = serviceLine.Modifier2,
                                    MOD3 = serviceLine.Modifier3,
                                    MOD4 = serviceLine.Modifier4,
                                    POS = serviceLine.POS,
                                    PrimaryClaimId = serviceLine.PrimaryClaimID.ToLong(),
                                    TenantId = serviceLine.TenantId,
                                    Units = serviceLine.Units,
                                    ChargeId = serviceLine.ChargeID
                                });
                            }
                            catch (Exception ex)
                            {
                                // The label names SetClaimObject, so line failures from both
                                // builders share one log text.
                                _logger.LogError("ExcelParser > SetClaimObject() inner foreach loop for populating servicelines.");
                                _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                            }
                        }
                    }
                    // Added only after the line loop, so the snapshot appears in Claims even when
                    // some of its lines failed.
                    insuranceARRecords.Claims.Add(claimSnapshot);
                }
                catch (Exception ex)
                {
                    _logger.LogError("ExcelParser > SetClaimObject() outer foreach loop to set Claim object..");
                    _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                }
            }
            // Returns the instance it received, already filled.
            return insuranceARRecords;
        }
        #endregion For MER File Parsing

        /// <summary>
        /// One parenthesised group of conditions inside a rule. Operator is the joiner to the next
        /// group, and null means no group follows.
        /// </summary>
        public class ClaimConfigurationRulesBlock
        {
            /// <summary>
            /// Position of the group within its rule. It counts from 0 in the order the groups
            /// close.
            /// </summary>
            public int Id { get; set; }
            /// <summary>
            /// Set when the next group opens, from that opening detail's LogicalOperator. The last
            /// group keeps null, which stops the left-to-right combination.
            /// </summary>
            public string? Operator { get; set; }
            /// <summary>
            /// Result of the group's conditions, combined in order and captured when the group's
            /// closing detail is reached.
            /// </summary>
            public bool BlockResult { get; set; }
        }

        /// <summary>
        /// Earlier matcher. Each rule detail whose field exists in the file must equal the cell,
        /// ignoring case and whitespace. Details for missing columns are ignored. The first rule
        /// whose checked details all match wins, and Guid.Empty means no match.
        /// </summary>
        private Guid ApplyClaimConfigurationRules(List<ClaimConfigurationRuleDto> claimConfigurationRules, ExcelWorksheet worksheet, Dictionary<string, int> columnIndexMap, ARModel claim, int row, bool isInsARD1, bool isInsARD2)
        {
            // Stays Guid.Empty unless a rule matches. It is written to claim.RuleID even when the
            // loop fails.
            var ruleId = Guid.Empty;
            // Raw cell text, neither trimmed nor lowercased, unlike the payer text in the parse
            // methods.
            var practiceName = columnIndexMap.ContainsKey("Practice Name") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Practice Name")].Text : string.Empty;
            var payerType = columnIndexMap.ContainsKey("Payer Type") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Payer Type")].Text : string.Empty;

            var practiceDivision = columnIndexMap.ContainsKey("Practice Division") ? worksheet.Cells[row, columnIndexMap.GetValueOrDefault("Practice Division")].Text : string.Empty;
            if ((practiceDivision.Trim() == string.Empty) & isInsARD1) { practiceDivision = "D1"; }
            else if ((practiceDivision.Trim() == string.Empty) & isInsARD2) { practiceDivision = "D2"; }

            // This handler covers the whole rule loop. A throw from the D1 commercial check, such
            // as one caused by a null POS, ends the search and leaves later rules untested.
            try
            {
                // Rules are tried in list order, and the first full match wins.
                foreach (var rule in claimConfigurationRules)
                {
                    var bResult = false;
                    // bResult keeps only the result of the last detail that was checked. A
                    // mismatch breaks out at once, so it means all checked details matched.
                    foreach (var ruleDetail in rule.ClaimConfigurationRuleDetail)
                    {
                        // A throw on one detail, such as one caused by a null FieldValue, is
                        // logged, and the loop moves to the next detail with bResult unchanged. If
                        // an earlier detail matched, bResult stays true and the rule can still be
                        // chosen.
                        try
                        {
                            // FieldName must equal a header exactly, including case, because
                            // columnIndexMap uses the default ordinal comparer.
                            if ((ruleDetail.FieldName != null) && (columnIndexMap.ContainsKey(ruleDetail.FieldName)))
                            {
                                // Both sides are trimmed and lowercased, so cell " Commercial "
                                // equals rule value "commercial". Unlike
                                // ApplyClaimConfigurationRulesNew, a "$" or ".00" in the cell is
                                // compared as written, so "$100.00" does not equal "100".
                                if (worksheet.Cells[row, columnIndexMap.GetValueOrDefault(ruleDetail.FieldName)].Text.Trim().ToLower() == ruleDetail.FieldValue.Trim().ToLower())
                                { bResult = true; }
                                else
                                { bResult = false; break; }
                            }
                        }
                        catch (Exception ex)
                        {
                            ruleId = Guid.Empty;
                            // A fixed label followed by the message. Neither names the rule or the
                            // row.
                            _logger.LogError("ExcelParser > ApplyClaimConfigurationRules() foreach loop.");
                            _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                        }
                    }
                    // A rule where no detail field is present in the file leaves bResult false and
                    // never matches.
                    if (bResult)
                    {
                        // Two-detail rules are passed over for D1 commercial rows with POS 21 to
                        // 24, and the search moves on to the next rule. A null PayerType or POS
                        // throws here, and the outer catch then leaves ruleId as Guid.Empty.
                        if ((rule.ClaimConfigurationRuleDetail.Count == 2) && (claim.PracticeDivision.Trim().ToLower() == "d1") && (claim.PayerType.Trim().ToLower() == "commercial") && ((claim.POS.Trim() == "21") || (claim.POS.Trim() == "22") || (claim.POS.Trim() == "23") || (claim.POS.Trim() == "24")))
                        {
                            // Example: a D1 row with PayerType "Commercial" and POS "22" that
                            // fully matches a two-detail rule skips that rule. A later rule with
                            // three details can still win.
                            continue;
                        }
                        // Stops at the first match, so later rules that would also match are never
                        // considered.
                        ruleId = rule.Id; break;
                    }
                }
            }
            catch (Exception ex)
            {
                // ruleId is still Guid.Empty here, since it is set only on the step that leaves
                // the loop.
                _logger.LogError("ExcelParser > ApplyCliamConfigurationRules()");
                _logger.LogError(ex.InnerException?.Message ?? ex.Message);
            }
            // The claim's RuleID is overwritten in every outcome, including no match and failure,
            // so any earlier assignment is lost.
            claim.RuleID = ruleId;
            return ruleId;
        }

        /// <summary>
        /// Assigns the first rule whose grouped conditions evaluate true. Details run in
        /// DisplayOrder. IsConditionStart/IsConditionEnd mark group bounds. Within a group,
        /// LogicalOperator joins each condition to the one before it. Groups are then joined left
        /// to right. Guid.Empty means no rule matched.
        /// </summary>
        private Guid ApplyClaimConfigurationRulesNew(List<ClaimConfigurationRuleDto> claimConfigurationRules, ExcelWorksheet worksheet, Dictionary<string, int> columnIndexMap, ARModel claim, int row, bool isInsARD1, bool isInsARD2)
        {
            var ruleId = Guid.Empty;
            // One list is reused for every rule. It is cleared at the start of each rule, so
            // groups never carry over from one rule to the next.
            var claimConfigurationRulesBlock = new List<ClaimConfigurationRulesBlock>();
            // Runs on every call, so each rule's detail list is sorted again for every routed row.
            // A throw here, such as one caused by a null detail list, is outside the handlers
            // below and leaves the method. The catch around the call in the parse method then logs
            // it, and the row keeps its previous RuleID.
            foreach (var rule in claimConfigurationRules)
            {
                // The sort is written back onto the shared rule objects, so the caller's list is
                // reordered as well.
                rule.ClaimConfigurationRuleDetail = rule.ClaimConfigurationRuleDetail.OrderBy(p => p.DisplayOrder).ToList();
            }

            try
            {
                // These values, and the block list, are declared outside the rule loop and are
                // reset at the start of each rule.
                bool currentResult = false;
                bool blockResult = false;
                // count mirrors claimConfigurationRulesBlock.Count. It is the Id given to the next
                // group that closes, and count - 1 is the index of the last group recorded.
                int count = 0;
                // Rules are tried in the order of the list handed in.
                foreach (var rule in claimConfigurationRules)
                {
                    claimConfigurationRulesBlock.Clear();
                    currentResult = false;
                    blockResult = false;
                    count = 0;
                    // Details arrive sorted by DisplayOrder, so group bounds and operators are
                    // read in that order.
                    foreach (var ruleDetail in rule.ClaimConfigurationRuleDetail)
                    {
                        // A throw in one detail, such as one caused by an unknown operator or a
                        // null LogicalOperator, is logged, and the next detail still runs. That
                        // detail's IsConditionEnd and final-combination steps are skipped, so its
                        // group may never be recorded.
                        try
                        {
                            // A detail whose column is missing is skipped whole, including its
                            // group bounds and the final-combination check. If that detail has
                            // DisplayOrder Count - 1, the combination never runs and a
                            // multi-detail rule cannot match.
                            if (ruleDetail.FieldName != null && columnIndexMap.ContainsKey(ruleDetail.FieldName))
                            {
                                // Money formatting is stripped before comparing. For example,
                                // "$1250.00" becomes "1250" and can then be compared as a whole
                                // number.
                                var tempVal = worksheet.Cells[row, columnIndexMap[ruleDetail.FieldName]].Text.Replace("$", "").Replace(".00", "");
                                // Operation is passed as stored. A null or unrecognised operation
                                // makes EvaluateCondition return false rather than throw.
                                bool conditionMet = EvaluateCondition(tempVal.Trim().ToLower(), ruleDetail.FieldValue.Trim().ToLower(), ruleDetail.Operation);
                                // A single-detail rule is decided by that one condition alone,
                                // with no grouping.
                                if (rule.ClaimConfigurationRuleDetail.Count == 1)
                                {
                                    // Example: one detail "Units >= 2" on a row with Units "3"
                                    // sets blockResult true. If the Units column is missing, the
                                    // detail is skipped and blockResult stays false.
                                    blockResult = conditionMet;
                                    break;
                                }
                                else
                                {
                                    // A group's opening condition replaces currentResult outright,
                                    // so the previous group's value never carries in. That value
                                    // survives only as a recorded block.
                                    if (ruleDetail.IsConditionStart)
                                    {
                                        currentResult = conditionMet;
                                        // The operator on a group's opening detail joins the
                                        // previous group to this one, so it is stored on the
                                        // previous block. count - 1 is the last block added.
                                        if (claimConfigurationRulesBlock.Count != 0) { claimConfigurationRulesBlock[count - 1].Operator = ruleDetail.LogicalOperator; }
                                    }
                                    else if (ruleDetail.LogicalOperator.Trim().Length > 0)
                                    {
                                        // The first condition of a group sets currentResult. Later
                                        // ones combine with it. Anything other than AND/OR throws,
                                        // that detail is logged, and the next detail still runs.
                                        currentResult = ruleDetail.LogicalOperator?.Trim().ToUpperInvariant() switch
                                        {
                                            "AND" => currentResult && conditionMet,
                                            "OR" => currentResult || conditionMet,
                                            _ => throw new InvalidOperationException("Unsupported logical operator: " + ruleDetail.LogicalOperator),
                                        };
                                    }
                                    // Closing a group records its result. Id is the group's
                                    // position.
                                    if (ruleDetail.IsConditionEnd)
                                    {
                                        // Recorded only when the closing detail is reached. A
                                        // group that never closes is not recorded and takes no
                                        // part in the final combination.
                                        claimConfigurationRulesBlock.Add(new()
                                        {
                                            BlockResult = currentResult,
                                            Id = count
                                        });
                                        // Advances so that the next closed group gets the next Id
                                        // and count - 1 points at this one.
                                        count++;
                                    }
                                    // The final combination runs only when a detail's DisplayOrder
                                    // equals Count - 1. This relies on orders running 0..Count-1.
                                    // With AND and OR mixed, "A OR B AND C" is evaluated as "(A OR
                                    // B) AND C".
                                    if (ruleDetail.DisplayOrder == rule.ClaimConfigurationRuleDetail.Count - 1)
                                    {
                                        // With one group, the rule's result is that group's
                                        // result, whatever its Operator holds.
                                        if (claimConfigurationRulesBlock.Count == 1)
                                        {
                                            // FirstOrDefault cannot return null here, because the
                                            // count is one.
                                            blockResult = claimConfigurationRulesBlock.FirstOrDefault().BlockResult;
                                        }
                                        else
                                        {
                                            // Example: blocks T (Operator OR), F (AND) and T
                                            // (null) give T, then T || F = T, then T && T = T,
                                            // then stop at the null Operator. With no blocks, the
                                            // loop never runs and blockResult stays false.
                                            for (int i = 0; i < claimConfigurationRulesBlock.Count; i++)
                                            {
                                                if (i == 0)
                                                {
                                                    // The first block seeds the chain. Its own Operator
                                                    // is used on the next step.
                                                    blockResult = claimConfigurationRulesBlock[i].BlockResult;
                                                }
                                                else
                                                {
                                                    // Reads the joiner from the previous block, where
                                                    // this block's opening detail stored it. An unknown
                                                    // joiner throws here, the detail handler logs it,
                                                    // and blockResult keeps the value built from the
                                                    // earlier blocks.
                                                    blockResult = claimConfigurationRulesBlock[i - 1].Operator?.Trim().ToUpperInvariant() switch
                                                    {
                                                        "AND" => blockResult && claimConfigurationRulesBlock[i].BlockResult,
                                                        "OR" => blockResult || claimConfigurationRulesBlock[i].BlockResult,
                                                        _ => throw new InvalidOperationException("Unsupported logical operator: " + ruleDetail.LogicalOperator),
                                                    };
                                                }
                                                // A block with no joining operator ends the chain,
                                                // so any later blocks are ignored.
                                                if (claimConfigurationRulesBlock[i].Operator == null) { break; }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ruleId = Guid.Empty;
                            // The label names ApplyClaimConfigurationRules, so failures from both
                            // matchers share this text.
                            _logger.LogError("ExcelParser > ApplyClaimConfigurationRules() foreach loop.");
                            _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                        }
                    }
                    // Rules are tried in list order, and the first match wins.
                    if (blockResult)
                    {
                        // blockResult is reset at the start of each rule, so only this rule's
                        // evaluation decides.
                        ruleId = rule.Id;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("ExcelParser > ApplyCliamConfigurationRules()");
                _logger.LogError(ex.InnerException?.Message ?? ex.Message);
            }
            // Written in every outcome. A row that matches no rule gets Guid.Empty, which a
            // non-empty ruleID filter in the caller then drops.
            claim.RuleID = ruleId;
            // Callers read claim.RuleID rather than this return value.
            return ruleId;
        }

        /// <summary>
        /// Compares a cell value with a rule value. Both arrive trimmed and lowercased. A blank on
        /// either side is always false, even for "!=". The ordering operators need both values to
        /// parse as whole numbers, so "12.5" or "1,250" never satisfy "&gt;". An unknown operation
        /// is false.
        /// </summary>
        private bool EvaluateCondition(string valueFromExcelFile, string valueFromRule, string operation)
        {
            // Example: a rule "!= x" against a blank cell gives false, so blank cells never pass
            // an inequality rule. Likewise "==" never matches a blank rule value.
            if (string.IsNullOrWhiteSpace(valueFromExcelFile) || string.IsNullOrWhiteSpace(valueFromRule))
            {
                return false;
            }
            // Try to parse as numbers for comparison
            bool isIntegerComparison = long.TryParse(valueFromExcelFile, out long num1Int) & long.TryParse(valueFromRule, out long num2Int);
            // The non-short-circuit & runs both parses. That keeps both out variables definitely
            // assigned for the switch arms below.
            return operation switch
            {
                "==" => valueFromExcelFile == valueFromRule,
                "!=" => valueFromExcelFile != valueFromRule,
                ">" => isIntegerComparison && num1Int > num2Int,
                ">=" => isIntegerComparison && num1Int >= num2Int,
                "<" => isIntegerComparison && num1Int < num2Int,
                "<=" => isIntegerComparison && num1Int <= num2Int,
                _ => false,
            };
        }

        /// <summary>
        /// Counts whitespace-only cells as empty across the first colCount columns.
        /// </summary>
        private bool IsRowEmpty(ExcelWorksheet worksheet, int row, int colCount)
        {
            // Columns past colCount are never checked. colCount covers the used range, including
            // columns with blank headers.
            for (int col = 1; col <= colCount; col++)
            {
                // Text is the displayed form, and a cell holding only spaces counts as empty.
                if (!string.IsNullOrWhiteSpace(worksheet.Cells[row, col].Text))
                {
                    // Returns at the first non-blank cell, so a typical data row costs only a read
                    // or two.
                    return false;
                }
            }
            return true;
        }
    }
}
