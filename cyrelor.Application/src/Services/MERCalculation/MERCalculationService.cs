/*
 * Prices claims against spreadsheet fee schedules and writes a rounded claim-level MER and a
 * per-service-line MER back onto the objects passed in. Each CalculateMerAsync overload picks the
 * first matching FeeScheduleRule for a claim, fetches that rule's fee schedule document, then
 * downloads and parses the document's first worksheet. It also derives a multiplier from the
 * rule's modifier. CalculateMerForClaim turns the claim's service lines into RVULogicServiceLines
 * through BuildServiceLines. It then applies unit, add-on and RVU or PIP halving according to the
 * logics selected on the rule. The ClaimSnapshotForMER and Claim paths run the same steps through
 * parallel private helpers, and state names are resolved to abbreviations through the database
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using cyrelor.Application.Interfaces.MERCalculation;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.Enrollment;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Repositories.Enrollment;
using cyrelor.Domain.Repositories.PaymentValidation;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using OfficeOpenXml;

namespace cyrelor.Application.Services.MERCalculation
{
    /// <summary>
    /// Holds only readonly injected dependencies, so every call fetches rules, fee schedule
    /// documents and modifiers again instead of keeping them between calls.
    /// </summary>
    public class MERCalculationService : IMERCalculationService, IAppService
    {
        /// <summary>
        /// Resolves a rule's FeeScheduleId to the record that carries its FeeScheduleDocument.
        /// </summary>
        private readonly IFeeScheduleRepository _feeScheduleRepository;
        /// <summary>
        /// Loads the rules named by the caller's ruleIds once per CalculateMerAsync call.
        /// </summary>
        private readonly IFeeScheduleRuleRepository _feeScheduleRuleRepository;
        /// <summary>
        /// Fetches the modifier a rule points to; its conditions and factor set the price
        /// multiplier.
        /// </summary>
        private readonly IModifierRepository _modifierRepository;
        /// <summary>
        /// Issues the link used to download a fee schedule spreadsheet.
        /// </summary>
        private readonly IFileStorageService _fileStorageService;
        /// <summary>
        /// Queried for States on every GetStateAbbreviation call, including calls made inside the
        /// fee-row filters.
        /// </summary>
        private readonly DatabaseContext _context;
        private readonly IConfiguration _configuration;

        public MERCalculationService(
            IFeeScheduleRepository feeScheduleRepository,
            IModifierRepository modifierRepository,
            IFileStorageService fileStorageService,
            IFeeScheduleRuleRepository feeScheduleRuleRepository,
            DatabaseContext context,
            IConfiguration configuration)
        {
            _feeScheduleRepository = feeScheduleRepository;
            _modifierRepository = modifierRepository;
            _fileStorageService = fileStorageService;
            _feeScheduleRuleRepository = feeScheduleRuleRepository;
            _context = context;
            _configuration = configuration;
        }

        /// <summary>
        /// Mutates and returns the same list: each priced claim's MER, and the MER of its priced
        /// service lines, is set in place. Claims with no applicable rule, or whose rule has an
        /// empty fee schedule id, are skipped and keep their previous MER.
        /// </summary>
        public async Task<List<ClaimSnapshotForMER>> CalculateMerAsync(List<ClaimSnapshotForMER> claims, List<Guid> ruleIds)
        {
            // A null or empty claim list, or a null or empty rule id list, returns the input as
            // given without touching any claim.
            if (claims == null || !claims.Any()) return claims;
            if (ruleIds == null || !ruleIds.Any()) return claims;

            // Load fee schedule rules once
            var rules = await _feeScheduleRuleRepository.GetRulesByIdsAsync(ruleIds);
            // Only the list is copied; the claim objects are shared, so MER updates land on the
            // caller's claims.
            var bundlingLogicClaims = claims.ToList();
            // Grouping by ClaimID only sets the processing order: groups run in order of first
            // appearance, and every claim is still priced on its own with its own rule.
            var groupedClaims = bundlingLogicClaims.GroupBy(c => c.ClaimID).ToList();

            foreach (var group in groupedClaims)
            {
                var groupClaims = group.ToList();
                foreach (var claim in groupClaims)
                {
                    // Rules are tried in the order the repository returned them; the first that
                    // passes all selected filters is used.
                    var rule = GetApplicableRule(claim, rules);
                    if (rule == null)
                        continue;

                    var feeData = await GetFeeScheduleData(rule.FeeScheduleId);
                    if (feeData == null)
                        continue;

                    // The document is downloaded and parsed again for each claim, even when
                    // consecutive claims share a rule, so a batch makes one download per priced
                    // claim.
                    var feeDataList = await LoadFeeScheduleData(new List<FeeScheduleDocument> { feeData });

                    // Stays neutral unless the rule selects a modifier that exists and whose first
                    // condition matches the claim.
                    decimal modifierAdjustment = 1.0m;
                    if (rule.IsModifierSelected && rule.ModifierId.HasValue)
                    {
                        var modifier = await _modifierRepository.GetByIdAsync((Guid)rule.ModifierId, false);
                        if (modifier != null)
                        {
                            modifierAdjustment = GetModifierAdjustment(claim, modifier);
                        }
                    }

                    var merValue = CalculateMerForClaim(claim, rule, feeDataList, modifierAdjustment);
                    claim.MER = merValue;

                    // Math.Round with two digits uses banker's rounding by default, so 12.345
                    // becomes 12.34 while 12.355 becomes 12.36.
                    if(claim.MER.HasValue)
                    {
                        claim.MER = Math.Round(claim.MER.Value, 2);
                    }
                    else
                    {
                        claim.MER = Math.Round(0.0m, 2);
                    }    
                }
            }

            return claims;
        }


        #region Test
        /// <summary>
        /// Decides whether a line is halved. When both RVU and PIP logic are selected, RVU logic
        /// wins. Under RVU logic every line whose RVU equals the claim's highest RVU keeps full
        /// price, so all lines tied at the maximum stay unhalved, and add-on lines are never
        /// halved. Example: RVUs 3.2, 1.5 and 3.2 leave both 3.2 lines full and halve the 1.5 line.
        /// </summary>
        private bool ShouldBundlingBeApplied(decimal maxRVU, decimal maxFee, FeeScheduleRule rule, RVULogicServiceLines currentServiceLine)
        {
            // Returns false early when neither halving logic is selected, so unit and add-on
            // pricing then run with a factor of 1.
            if (!CheckForBundlingLogic(rule, BundlingLogic.RVULogic) && !CheckForBundlingLogic(rule, BundlingLogic.PIPLogic)) return false;
            if (CheckForBundlingLogic(rule, BundlingLogic.RVULogic))
            {
                if (maxRVU == currentServiceLine.RVU || currentServiceLine.IsAddon) return false;
                else return true;
            }
            else if (CheckForBundlingLogic(rule, BundlingLogic.PIPLogic))
            {
                // PIP logic compares the line's fee amount with the highest fee amount instead of
                // comparing RVUs.
                if (maxFee == currentServiceLine.FeeAmount || currentServiceLine.IsAddon) return false;
                else return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the sum of the per-line MERs and writes each line's MER onto the matching claim
        /// service line. A null claim or fee list returns 0 without touching any line.
        /// </summary>
        private decimal CalculateMerForClaim(ClaimSnapshotForMER claim, FeeScheduleRule rule, List<FeeScheduleData> feeDataList, decimal modifierAdjustment)
        {
            if (claim == null || feeDataList == null)
                return 0;
            decimal totalClaimMer = 0;
            var serviceLines = BuildServiceLines(claim, feeDataList, rule);
            if (serviceLines != null && serviceLines.Any())
            {
                // The maxima are taken over the built lines only, so lines dropped by
                // BuildServiceLines do not compete for the maximum.
                var MAX_RVU = serviceLines.Max(sl => sl.RVU);
                var MAX_FEE = serviceLines.Max(sl => sl.FeeAmount);
                foreach (var sl in serviceLines)
                {
                    // Unit logic applies to non-add-on lines: the first unit is priced in full and
                    // each later unit at half. Example: fee 100, multiplier 1, 3 units, not
                    // bundled gives 100 + 50 + 50 = 200; if the line is bundled every term halves,
                    // giving 50 + 25 + 25 = 100.
                    if (CheckForBundlingLogic(rule, BundlingLogic.UnitLogic) && !sl.IsAddon)
                    {
                        decimal total = 0;
                        // Units is a double, so 2.5 units runs for i = 1 and 2 and prices two
                        // units, while 0 units gives 0.
                        for (int i = 1; i <= sl.Units; i++)
                        {
                            total += (i == 1 || sl.IsAddon) ? sl.FeeAmount * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1) : sl.FeeAmount * 0.5m * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1);
                        }
                        // The id came from claim.ServiceLines through BuildServiceLines, so the
                        // lookup targets the line being priced.
                        claim.ServiceLines.Where(x => x.Id == sl.ServiceLineId).FirstOrDefault().MER = total;
                        totalClaimMer += total;
                    }
                    else if (!CheckForBundlingLogic(rule, BundlingLogic.AddonLogic) && sl.IsAddon)
                    {
                        decimal total = 0;
                        for (int i = 1; i <= sl.Units; i++)
                        {
                            total += i == 1 ? sl.FeeAmount * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1) : sl.FeeAmount * 0.5m * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1);
                        }
                        claim.ServiceLines.Where(x => x.Id == sl.ServiceLineId).FirstOrDefault().MER = total;
                        totalClaimMer += total;
                    }
                    else
                    {
                        // Flat pricing multiplies fee, multiplier, bundling factor and all units.
                        // Example: fee 120, multiplier 1, bundled, 2 units gives 60 × 2 = 120.
                        claim.ServiceLines.Where(x => x.Id == sl.ServiceLineId).FirstOrDefault().MER = (sl.FeeAmount * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1)) * Convert.ToDecimal(sl?.Units ?? 1);
                        // The same product is computed again here for the claim total, so this
                        // line and the one above must stay identical for the claim MER to equal
                        // the sum of the line MERs.
                        totalClaimMer += (sl.FeeAmount * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1)) * Convert.ToDecimal(sl?.Units ?? 1);
                    }
                }
            }
            return totalClaimMer;
        }
        /// <summary>
        /// Maps each claim service line to a priced line using the fee row that matches its CPT
        /// code, the claim's state or its abbreviation, and the Non-Facility value read from the
        /// Fee Schedule Type column.
        /// </summary>
        private List<RVULogicServiceLines> BuildServiceLines(ClaimSnapshotForMER claim, List<FeeScheduleData> feeDataList, FeeScheduleRule rule)
        {
            var serviceLines = new List<RVULogicServiceLines>();

            // A claim with no service lines gets an empty list and so a claim MER of 0;
            // ServiceLines must be non-null.
            if (!claim.ServiceLines.Any())
                return serviceLines;


            // PracticeDivision must be non-null because it is lower-cased here. D1 practices price
            // at the Non PAR Fee Amount column and all others at PAR Fee Amount, but only when the
            // rule has no percentile.
            bool isD1Division = claim.PracticeDivision.ToLower() == "d1";
            foreach (var sl in claim.ServiceLines)
            {
                var feeSchedule = new FeeScheduleData();
                // A rule with a percentile prices from the UCR percentile columns and drops lines
                // that have no matching fee row, so those lines keep whatever MER they had before.
                if (!string.IsNullOrEmpty(rule.Percentile))
                {
                    // GetStateAbbreviation runs a database query for each row whose CPT code
                    // matches but whose Region differs from claim.State, because && stops at the
                    // first false clause.
                    feeSchedule = feeDataList.FirstOrDefault(f =>
                       f.CPTCode == sl.CPT &&  // ← Match CPT code from service line
                       (f.Region == claim.State || f.Region == GetStateAbbreviation(claim.State)) &&
                       f.PlaceOfService.Equals("Non-Facility", StringComparison.OrdinalIgnoreCase));
                    if (feeSchedule != null)
                    {
                        serviceLines.Add(new RVULogicServiceLines { ServiceLineId = sl.Id, FeeAmount = rule.Percentile switch { "50th" => feeSchedule.Percentile50, "60th" => feeSchedule.Percentile60, "70th" => feeSchedule.Percentile70, "75th" => feeSchedule.Percentile75, "80th" => feeSchedule.Percentile80, "85th" => feeSchedule.Percentile85, "90th" => feeSchedule.Percentile90, "95th" => feeSchedule.Percentile95, _ => 0m }, RVU = feeSchedule?.RVU ?? 0, IsAddon = feeSchedule?.IsAddOn ?? false, Units = Convert.ToDouble(sl.Units ?? "1") });
                    };
                }
                else
                {

                    // Without a percentile every line is kept even when no fee row matches; such a
                    // line prices at 0, with RVU 0 and not marked add-on.
                    feeSchedule = feeDataList.FirstOrDefault(f =>
                       f.CPTCode == sl.CPT &&  // ← Match CPT code from service line
                       (f.Region == claim.State || f.Region == GetStateAbbreviation(claim.State)) &&
                       f.PlaceOfService.Equals("Non-Facility", StringComparison.OrdinalIgnoreCase));
                    serviceLines.Add(new RVULogicServiceLines { ServiceLineId = sl.Id, FeeAmount = isD1Division ? feeSchedule?.NonPARAmount ?? 0 : feeSchedule?.PARAmount ?? 0, RVU = feeSchedule?.RVU ?? 0, IsAddon = feeSchedule?.IsAddOn ?? false, Units = Convert.ToDouble(sl.Units ?? "1") });
                }
            }

            return serviceLines;
        }

        /// <summary>
        /// Prices a single-procedure claim from ProcedureCode instead of service lines, matching
        /// Region against either the abbreviation looked up from LocationName or LocationName
        /// itself. Example: PAR amount 80, multiplier 1.5 and 2 units give 240; no matching row
        /// gives 0.
        /// </summary>
        private decimal CalculateBaseClaimFee(ClaimSnapshotForMER claim, List<FeeScheduleData> feeDataList, decimal modifierAdjustment)
        {
            var claimState = GetStateAbbreviation(claim.LocationName);
            var feeSchedule = feeDataList.FirstOrDefault(f =>
                              f.CPTCode == claim.ProcedureCode &&  // ← Match CPT code from service line
                              (f.Region == claimState || f.Region == claim.LocationName) &&
                              f.PlaceOfService.Equals("Non-Facility", StringComparison.OrdinalIgnoreCase));

            return
                         (claim.PracticeDivision.ToLower() == "d1"
                         ? feeSchedule?.NonPARAmount ?? 0
                         : feeSchedule?.PARAmount ?? 0)
                         * modifierAdjustment
                         * (claim.Units ?? 1);
        }


      

      
        /// <summary>
        /// Matches rows with the given CPT code or a blank CPT code, and compares Region only with
        /// the abbreviation of region, so a row keyed by the full state name never matches. Returns
        /// 0 when no row matches or the percentile label is not one of the listed values.
        /// </summary>
        private decimal GetUcrPercentileAmount(List<FeeScheduleData> data, string region, string percentile, string cpt)
        {
            var feeSchedule = data.FirstOrDefault(f =>
                              (f.CPTCode == cpt || string.IsNullOrEmpty(f.CPTCode)) && // ← Match CPT code from service line
                              f.Region == GetStateAbbreviation(region) &&
                              f.PlaceOfService.Equals("Non-Facility", StringComparison.OrdinalIgnoreCase));

            if (feeSchedule == null)
                return 0;

            return percentile switch
            {
                "50th" => feeSchedule.Percentile50,
                "60th" => feeSchedule.Percentile60,
                "70th" => feeSchedule.Percentile70,
                "75th" => feeSchedule.Percentile75,
                "80th" => feeSchedule.Percentile80,
                "85th" => feeSchedule.Percentile85,
                "90th" => feeSchedule.Percentile90,
                "95th" => feeSchedule.Percentile95,
                _ => 0
            };
        }

        /// <summary>
        /// Reads only the first document. A non-200 link status yields an empty list, and every
        /// line then prices at 0 or is dropped. Other failures (download, a missing or duplicate
        /// header, a bad sheet) are passed on to the caller.
        /// </summary>
        private async Task<List<FeeScheduleData>> LoadFeeScheduleData(List<FeeScheduleDocument> documents)
        {
            var doc = documents.FirstOrDefault();
            var feeData = new List<FeeScheduleData>();

            if (doc == null)
                return feeData;

            try
            {
                // Generate SAS URL
                dynamic sasResponse = await _fileStorageService.GetFileUrlAsync(doc.FilePath, 30);
                if (sasResponse.Status != 200)
                {
                    return new List<FeeScheduleData>();
                }


                // Download file from SAS URL
                using var httpClient = new HttpClient();
                // A new HttpClient is created and disposed on each call; GetByteArrayAsync throws
                // on a non-success status, and that error reaches the caller.
                var fileBytes = await httpClient.GetByteArrayAsync(sasResponse.Location);
                using var memoryStream = new MemoryStream(fileBytes);


                // Read Excel using EPPlus
                using var excelPackage = new ExcelPackage(memoryStream);
                // Row 1 is read as the header row, and column and row counts come from the used
                // range reported by Dimension.
                var worksheet = excelPackage.Workbook.Worksheets[0];
                // Maps trimmed header text to its 1-based column index. ToDictionary throws on a
                // repeated header, which is passed on to the caller.
                var columnMap = Enumerable.Range(1, worksheet.Dimension.Columns)
                             .ToDictionary(i => worksheet.Cells[1, i].Text.Trim());

                // The first of these spellings found in the header row is used; with none, every
                // row is marked not add-on. Matching is exact after trimming, so "ADD ON" is not
                // found.
                var addOnHeader = new[] { "Add On", "Add on", "AddOn", "Addon", "addon", "add-on" }
      .FirstOrDefault(columnMap.ContainsKey);
                // Data starts at row 2. IsAddOn needs an upper-case Y somewhere in the cell, so
                // "Yes" counts and "y" does not. PlaceOfService is read from the Fee Schedule Type
                // column, which is the value the Non-Facility filters test.
                for (int row = 2;
                     row <= worksheet.Dimension.Rows;
                     row++)
                {
                    // Every indexed header except the add-on one is required. A missing column
                    // throws KeyNotFoundException, which is passed on to the caller.
                    var data = new FeeScheduleData
                    {
                        CPTCode = worksheet.Cells[row, columnMap["CPT Code"]].Text.Trim(),
                        Modifier = worksheet.Cells[row, columnMap["MODIFIER"]].Text.Trim(),
                        NonPARAmount = ConvertToDecimal(worksheet.Cells[row, columnMap["Non PAR Fee Amount"]].Text),
                        PARAmount = ConvertToDecimal(worksheet.Cells[row, columnMap["PAR Fee Amount"]].Text),
                        NonParFeeAmount = ConvertToDecimal(worksheet.Cells[row, columnMap["Non PAR Fee Amount"]].Text),
                        FeeScheduleType = worksheet.Cells[row, columnMap["Fee Schedule Type"]].Text.Trim(),
                        Region = worksheet.Cells[row, columnMap["State"]].Text.Trim(),
                        RVU = ConvertToDecimal(worksheet.Cells[row, columnMap["RVU"]].Text),
                        IsAddOn = (addOnHeader != null) ? worksheet.Cells[row, columnMap[addOnHeader]].Text.Trim().Contains("Y") : false,
                        Percentile50 = ConvertToDecimal(worksheet.Cells[row, columnMap["50th"]].Text
                                                          .Replace("$", "").Trim()),
                        Percentile60 = ConvertToDecimal(worksheet.Cells[row, columnMap["60th"]].Text
                                                              .Replace("$", "").Trim()),
                        Percentile70 = ConvertToDecimal(worksheet.Cells[row, columnMap["70th"]].Text
                                                                  .Replace("$", "").Trim()),
                        Percentile75 = ConvertToDecimal(worksheet.Cells[row, columnMap["75th"]].Text
                                                                      .Replace("$", "").Trim()),
                        Percentile80 = ConvertToDecimal(worksheet.Cells[row, columnMap["80th"]].Text
                                                                          .Replace("$", "").Trim()),
                        Percentile85 = ConvertToDecimal(worksheet.Cells[row, columnMap["85th"]].Text
                                                                              .Replace("$", "").Trim()),
                        Percentile90 = ConvertToDecimal(worksheet.Cells[row, columnMap["90th"]].Text
                                                                                  .Replace("$", "").Trim()),
                        Percentile95 = ConvertToDecimal(worksheet.Cells[row, columnMap["95th"]].Text
                                                                                      .Replace("$", "").Trim()),
                        PlaceOfService = worksheet.Cells[row, columnMap["Fee Schedule Type"]].Text.Trim()
                    };

                    // Rows with a blank CPT Code are skipped, so empty rows inside the used range
                    // add nothing.
                    if (!string.IsNullOrEmpty(data.CPTCode))
                    {
                        feeData.Add(data);
                    }
                }
            }
            catch
            {
                // Pass the error on to the caller
                throw;
            }

            return feeData;
        }


        /// <summary>
        /// Returns the first rule, in list order, that passes every selected filter; unselected
        /// filters always pass. The fee schedule's EffectiveFrom must be on or before the date of
        /// service, with no upper bound. Zip filtering compares the first three characters as
        /// integers, inclusive at both ends. Example: zip "2345" becomes "02345", then "023", i.e.
        /// 23, which lies in a range from "02000" (20) to "02999" (29).
        /// </summary>
        private static FeeScheduleRule? GetApplicableRule(ClaimSnapshotForMER claim, List<FeeScheduleRule> rules)
        {
            if (claim == null || rules == null || !rules.Any())
                return null;

            // A null zip, or one whose first three characters are not digits, fails to parse and
            // excludes the rule. Payer type matches by id or by case-insensitive FieldValue, and
            // state matches by case-insensitive name or abbreviation.
            return rules.FirstOrDefault(r =>
                r.FeeSchedule.EffectiveFrom <= claim.DateOfService &&
                (!r.IsPayerTypeSelected ||
                 (r.PayerTypeId == claim.PayerTypeId ||
                  r.PayerType.FieldValue.Equals(claim.PayerType, StringComparison.OrdinalIgnoreCase))) &&
                (!r.IsStateSelected ||
                 r.State.Name.Equals(claim.State, StringComparison.OrdinalIgnoreCase) ||
                 r.State.Abbreviation.Equals(claim.State, StringComparison.OrdinalIgnoreCase)) &&
                (!r.IsZipSelected ||
                 (int.TryParse(Normalize3(claim.ZipCode), out var zip) &&
                  int.TryParse(Normalize3(r.MinZipValue), out var min) &&
                  int.TryParse(Normalize3(r.MaxZipValue), out var max) &&
                  min <= zip && zip <= max))
            );
        }

        /// <summary>
        /// An empty id returns null, which makes the caller skip the claim; otherwise the fee
        /// schedule record is fetched and its document returned.
        /// </summary>
        private async Task<FeeScheduleDocument> GetFeeScheduleData(Guid feeScheduleId)
        {
            if (feeScheduleId == Guid.Empty)
                return null;

            var data = await _feeScheduleRepository.GetByIdAsync(feeScheduleId, false);
            return data.FeeScheduleDocument;
        }

        /// <summary>
        /// Looks a state up by case-insensitive name and returns its abbreviation, or an empty
        /// string when no state matches; name must be non-null because it is lower-cased.
        /// </summary>
        private string GetStateAbbreviation(string name)
        {
            var claimState = _context.States.FirstOrDefault(x => x.Name.ToLower() == name.ToLower());
            return claimState?.Abbreviation ?? String.Empty;
        }

        /// <summary>
        /// Only the first condition is consulted: the loop either breaks on its match or returns
        /// 1.0 at once. After a match, a parsable MultiplicationFactor wins; otherwise modifier
        /// name "50" gives 1.5 and "59" gives 1.0. Example: factor "0.8" yields 0.8, so a fee of
        /// 100 prices at 80.
        /// </summary>
        private static decimal GetModifierAdjustment(ClaimSnapshotForMER claim, ModifierAggregate ruleModifier)
        {
            decimal adjustment = 1.0m;
            bool conditionMatched = false;
            var claimModifiers = new string?[] { claim.Modifier1, claim.Modifier2, claim.Modifier3, claim.Modifier4 }
                                 .Where(m => !string.IsNullOrEmpty(m)).ToList();
            if (ruleModifier.ModifierConditions != null &&
                ruleModifier.ModifierConditions.Any())
            {
                foreach (var condition in ruleModifier.ModifierConditions)
                {
                    // The condition name, with spaces removed, must equal a property name on the
                    // claim. Example: "Practice Division" becomes PracticeDivision. The value is
                    // compared trimmed and without regard to case.
                    var propName = claim.GetType().GetProperty(condition.ModifierConditionName.Trim().Replace(" ", ""));
                    if (propName != null && propName.GetValue(claim) != null && propName.GetValue(claim).ToString().Trim().Equals(condition.ModifierConditionValue?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        conditionMatched = true;
                        break;
                    }
                    else
                    {
                        return adjustment;
                    }
                }
                if (conditionMatched)
                {
                    // MultiplicationFactor is parsed with the current culture, and any name other
                    // than "50" or "59" with an unparsable factor leaves the multiplier at 1.0.
                    if (decimal.TryParse(ruleModifier.MultiplicationFactor, out var factor))
                        adjustment *= factor;
                    else if (ruleModifier.ModifierName == "50") adjustment *= 1.5m; // bilateral
                    else if (ruleModifier.ModifierName == "59") adjustment = 1.0m; // distinct procedure
                }
                return adjustment;
            }
            // With no conditions at all the multiplier stays 1.0, even when a factor is set.
            return adjustment;
        }

        /// <summary>
        /// Tests whether the rule carries the logic by comparing each selected LogicId,
        /// upper-cased, with a fixed id per logic kind. Changing those ids changes which rules
        /// bundle.
        /// </summary>
        private static bool CheckForBundlingLogic(FeeScheduleRule rule, BundlingLogic logic)
        {
            // Guid.ToString gives lower-case hex, so ToUpper is what lets the value equal these
            // upper-case constants; only entries with IsSelected set are counted.
            if (logic == BundlingLogic.RVULogic && rule.RVUBundlingLogics.Any(x => x.IsSelected && x.LogicId.ToString().ToUpper() == "AA7C2A55-E80D-41B2-81E8-EC42EAB9A172")) return true; // RVULogic   
            else if (logic == BundlingLogic.UCRLogic && rule.RVUBundlingLogics.Any(x => x.IsSelected && x.LogicId.ToString().ToUpper() == "9368F081-ECC3-45A1-A1EA-3AF2C6965952")) return true; // UcrLogic 
            else if (logic == BundlingLogic.UnitLogic && rule.RVUBundlingLogics.Any(x => x.IsSelected && x.LogicId.ToString().ToUpper() == "F4F186F5-D434-43DA-A459-6F896B6F74B7")) return true; // UnitLogic
            else if (logic == BundlingLogic.AddonLogic && rule.RVUBundlingLogics.Any(x => x.IsSelected && x.LogicId.ToString().ToUpper() == "6732FAFF-B0C0-4360-83DD-92D5E55BEEA1")) return true; // AddonLogic 
            else if (logic == BundlingLogic.PIPLogic && rule.RVUBundlingLogics.Any(x => x.IsSelected && x.LogicId.ToString().ToUpper() == "4F5C3F15-967F-4103-8B4B-B1084962A3D2")) return true; // PIPLogic 

            return false;
        }
        #endregion Test



        /// <summary>
        /// Performs MER calculation for a list of claims based on the specified fee schedule rules.
        /// </summary>
        /// <param name="claims">A list of <see cref="Claim"/> objects representing the claims to be processed.</param>
        /// <param name="ruleIds">A list of <see cref="Guid"/> values representing the rule IDs to apply during the MER calculation.</param>
        /// <returns>A list of <see cref="Claim"/> objects with calculated MER values. If <paramref name="claims"/> or <paramref
        /// name="ruleIds"/> is null or empty, the original <paramref name="claims"/> list is returned.</returns>
        public async Task<List<Claim>> CalculateMerAsync(List<Claim> claims, List<Guid> ruleIds)
        {
            if (claims == null || !claims.Any()) return claims;
            if (ruleIds == null || !ruleIds.Any()) return claims;

            // Load fee schedule rules once
            var rules = await _feeScheduleRuleRepository.GetRulesByIdsAsync(ruleIds);
            var bundlingLogicClaims = claims.ToList();
            // As in the snapshot overload, grouping only orders the work, and each Claim is priced
            // with its own rule.
            var groupedClaims = bundlingLogicClaims.GroupBy(c => c.ClaimID).ToList();

            foreach (var group in groupedClaims)
            {
                var groupClaims = group.ToList();
                foreach (var claim in groupClaims)
                {
                    var rule = GetApplicableRule(claim, rules);
                    if (rule == null)
                        continue;

                    var feeData = await GetFeeScheduleData(rule.FeeScheduleId);
                    if (feeData == null)
                        continue;

                    // Each Claim triggers its own download and parse of its rule's spreadsheet.
                    var feeDataList = await LoadFeeScheduleData(new List<FeeScheduleDocument> { feeData });

                    decimal modifierAdjustment = 1.0m;
                    if (rule.IsModifierSelected && rule.ModifierId.HasValue)
                    {
                        var modifier = await _modifierRepository.GetByIdAsync((Guid)rule.ModifierId, false);
                        if (modifier != null)
                        {
                            modifierAdjustment = GetModifierAdjustment(claim, modifier);
                        }
                    }

                    var merValue = CalculateMerForClaim(claim, rule, feeDataList, modifierAdjustment);
                    claim.MER = merValue;

                    // Only the claim total is rounded; the line MERs written during
                    // CalculateMerForClaim keep full precision, so their sum can differ slightly
                    // from the rounded claim MER.
                    if (claim.MER.HasValue)
                    {
                        claim.MER = Math.Round(claim.MER.Value, 2);
                    }
                    else
                    {
                        claim.MER = Math.Round(0.0m, 2);
                    }
                }
            }

            return claims;
        }

        /// <summary>
        /// Prices a Claim and its ServiceLines the same way the snapshot overload does, sharing
        /// ShouldBundlingBeApplied and CheckForBundlingLogic so both paths bundle identically.
        /// </summary>
        private decimal CalculateMerForClaim(Claim claim, FeeScheduleRule rule, List<FeeScheduleData> feeDataList, decimal modifierAdjustment)
        {
            if (claim == null || feeDataList == null)
                return 0;
            decimal totalClaimMer = 0;
            var serviceLines = BuildServiceLines(claim, feeDataList, rule);
            if (serviceLines != null && serviceLines.Any())
            {
                var MAX_RVU = serviceLines.Max(sl => sl.RVU);
                var MAX_FEE = serviceLines.Max(sl => sl.FeeAmount);
                foreach (var sl in serviceLines)
                {
                    // Example with unit logic and RVU logic: a line with RVU 2.0, fee 100 and 2
                    // units gives 100 + 50 = 150, and a line with RVU 1.0, fee 60 and 1 unit is
                    // halved to 30, so the total is 180.
                    if (CheckForBundlingLogic(rule, BundlingLogic.UnitLogic) && !sl.IsAddon)
                    {
                        decimal total = 0;
                        for (int i = 1; i <= sl.Units; i++)
                        {
                            total += (i == 1 || sl.IsAddon) ? sl.FeeAmount * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1) : sl.FeeAmount * 0.5m * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1);
                        }
                        claim.ServiceLines.Where(x => x.Id == sl.ServiceLineId).FirstOrDefault().MER = total;
                        totalClaimMer += total;
                    }
                    else if (!CheckForBundlingLogic(rule, BundlingLogic.AddonLogic) && sl.IsAddon)
                    {
                        decimal total = 0;
                        for (int i = 1; i <= sl.Units; i++)
                        {
                            total += i == 1 ? sl.FeeAmount * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1) : sl.FeeAmount * 0.5m * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1);
                        }
                        claim.ServiceLines.Where(x => x.Id == sl.ServiceLineId).FirstOrDefault().MER = total;
                        totalClaimMer += total;
                    }
                    else
                    {
                        // Example: fee 40, multiplier 1.5, not bundled and 3 units gives 40 × 1.5
                        // × 3 = 180.
                        claim.ServiceLines.Where(x => x.Id == sl.ServiceLineId).FirstOrDefault().MER = (sl.FeeAmount * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1)) * Convert.ToDecimal(sl?.Units ?? 1);
                        totalClaimMer += (sl.FeeAmount * modifierAdjustment * (ShouldBundlingBeApplied(MAX_RVU, MAX_FEE, rule, sl) ? 0.5m : 1)) * Convert.ToDecimal(sl?.Units ?? 1);
                    }
                }
            }
            return totalClaimMer;
        }
        #region Claim
        /// <summary>
        /// Builds priced lines from the Claim's service lines with the same CPT, state and
        /// Non-Facility match as the snapshot overload; PracticeDivision must be non-null.
        /// </summary>
        private List<RVULogicServiceLines> BuildServiceLines(Claim claim, List<FeeScheduleData> feeDataList, FeeScheduleRule rule)
        {
            var serviceLines = new List<RVULogicServiceLines>();

            if (!claim.ServiceLines.Any())
                return serviceLines;

            var claimState = GetStateAbbreviation(claim.LocationName);
            bool isD1Division = claim.PracticeDivision.ToLower() == "d1";
            foreach (var sl in claim.ServiceLines)
            {
                var feeSchedule = new FeeScheduleData();
                if (!string.IsNullOrEmpty(rule.Percentile))
                {
                    // Region is compared with claim.State and its abbreviation, not with the
                    // LocationName-based abbreviation.
                    feeSchedule = feeDataList.FirstOrDefault(f =>
                       f.CPTCode == sl.CPT &&  // ← Match CPT code from service line
                       (f.Region == claim.State || f.Region == GetStateAbbreviation(claim.State)) &&
                       f.PlaceOfService.Equals("Non-Facility", StringComparison.OrdinalIgnoreCase));
                    if (feeSchedule != null)
                    {
                        serviceLines.Add(new RVULogicServiceLines { ServiceLineId = sl.Id, FeeAmount = rule.Percentile switch { "50th" => feeSchedule.Percentile50, "60th" => feeSchedule.Percentile60, "70th" => feeSchedule.Percentile70, "75th" => feeSchedule.Percentile75, "80th" => feeSchedule.Percentile80, "85th" => feeSchedule.Percentile85, "90th" => feeSchedule.Percentile90, "95th" => feeSchedule.Percentile95, _ => 0m }, RVU = feeSchedule?.RVU ?? 0, IsAddon = feeSchedule?.IsAddOn ?? false, Units = Convert.ToDouble(sl.Units ?? "1") });
                    };
                }
                else
                {

                    feeSchedule = feeDataList.FirstOrDefault(f =>
                       f.CPTCode == sl.CPT &&  // ← Match CPT code from service line
                       (f.Region == claim.State || f.Region == GetStateAbbreviation(claim.State)) &&
                       f.PlaceOfService.Equals("Non-Facility", StringComparison.OrdinalIgnoreCase));
                    // A line with no matching fee row is still added at fee 0, so it receives an
                    // MER of 0.
                    serviceLines.Add(new RVULogicServiceLines { ServiceLineId = sl.Id, FeeAmount = isD1Division ? feeSchedule?.NonPARAmount ?? 0 : feeSchedule?.PARAmount ?? 0, RVU = feeSchedule?.RVU ?? 0, IsAddon = feeSchedule?.IsAddOn ?? false, Units = Convert.ToDouble(sl.Units ?? "1") });
                }
            }

            return serviceLines;
        }

        /// <summary>
        /// Uses the ProcedureCode row: D1 takes the Non PAR amount and other divisions take PAR,
        /// times the multiplier and Units (1 when null). Example: Non PAR 50, multiplier 1 and null
        /// Units give 50.
        /// </summary>
        private decimal CalculateBaseClaimFee(Claim claim, List<FeeScheduleData> feeDataList, decimal modifierAdjustment)
        {
            var claimState = GetStateAbbreviation(claim.LocationName);
            var feeSchedule = feeDataList.FirstOrDefault(f =>
                              f.CPTCode == claim.ProcedureCode &&  // ← Match CPT code from service line
                              (f.Region == claimState || f.Region == claim.LocationName) &&
                              f.PlaceOfService.Equals("Non-Facility", StringComparison.OrdinalIgnoreCase));

            return
                         (claim.PracticeDivision.ToLower() == "d1"
                         ? feeSchedule?.NonPARAmount ?? 0
                         : feeSchedule?.PARAmount ?? 0)
                         * modifierAdjustment
                         * (claim.Units ?? 1);
        }

        /// <summary>
        /// Applies the same filters as the snapshot overload, using NormalizeZip3, which returns
        /// the same three characters as Normalize3.
        /// </summary>
        private static FeeScheduleRule? GetApplicableRule(Claim claim, List<FeeScheduleRule> rules)
        {
            if (claim == null || rules == null || !rules.Any())
                return null;

            return rules.FirstOrDefault(r =>
                r.FeeSchedule.EffectiveFrom <= claim.DateOfService &&
                (!r.IsPayerTypeSelected ||
                 (r.PayerTypeId == claim.PayerTypeId ||
                  r.PayerType.FieldValue.Equals(claim.PayerType, StringComparison.OrdinalIgnoreCase))) &&
                (!r.IsStateSelected ||
                 r.State.Name.Equals(claim.State, StringComparison.OrdinalIgnoreCase) ||
                 r.State.Abbreviation.Equals(claim.State, StringComparison.OrdinalIgnoreCase)) &&
                (!r.IsZipSelected ||
                 (int.TryParse(NormalizeZip3(claim.ZipCode), out var zip) &&
                  int.TryParse(NormalizeZip3(r.MinZipValue), out var min) &&
                  int.TryParse(NormalizeZip3(r.MaxZipValue), out var max) &&
                  min <= zip && zip <= max))
            );
        }
        /// <summary>
        /// Follows the same first-condition rule as the snapshot overload; with no conditions, or a
        /// failed first condition, the multiplier stays 1.0.
        /// </summary>
        private static decimal GetModifierAdjustment(Claim claim, ModifierAggregate ruleModifier)
        {
            decimal adjustment = 1.0m;
            bool conditionMatched = false;
            var claimModifiers = new string?[] { claim.Modifier1, claim.Modifier2, claim.Modifier3, claim.Modifier4 }
                                 .Where(m => !string.IsNullOrEmpty(m)).ToList();
            if (ruleModifier.ModifierConditions != null &&
                ruleModifier.ModifierConditions.Any())
            {
                foreach (var condition in ruleModifier.ModifierConditions)
                {
                    // The property lookup uses the claim's runtime type and is case-sensitive, so
                    // "practice division" becomes practicedivision and finds nothing.
                    var propName = claim.GetType().GetProperty(condition.ModifierConditionName.Trim().Replace(" ", ""));
                    // Non-string properties are compared through ToString, so a date or number
                    // condition must be written in the form ToString produces under the current
                    // culture.
                    if (propName != null && propName.GetValue(claim) != null && propName.GetValue(claim).ToString().Trim().Equals(condition.ModifierConditionValue?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        conditionMatched = true;
                        break;
                    }
                    else
                    {
                        return adjustment;
                    }
                }
                if (conditionMatched)
                {
                    // Example with no parsable factor: modifier name "50" makes the multiplier
                    // 1.5, so a fee of 200 prices at 300.
                    if (decimal.TryParse(ruleModifier.MultiplicationFactor, out var factor))
                        adjustment *= factor;
                    else if (ruleModifier.ModifierName == "50") adjustment *= 1.5m; // bilateral
                    else if (ruleModifier.ModifierName == "59") adjustment = 1.0m; // distinct procedure
                }
                return adjustment;
            }
            return adjustment;
        }
        #endregion
        #region Common Functions
        /// <summary>
        /// Returns 0 for blank or unparsable text, so a bad cell reads as a zero fee instead of
        /// failing the load. A dollar sign is removed first, and parsing uses the current culture,
        /// so "$1,234.50" reads as 1234.50 under an en-US culture.
        /// </summary>
        internal static decimal ConvertToDecimal(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            value = value.Replace("$", "").Trim();

            if (!decimal.TryParse(value, out var result))
                return 0;

            return result;
        }
        /// <summary>
        /// Left-pads to five characters with zeros and keeps the first three. Example: "501"
        /// becomes "00501", then "005", and "94105-1234" gives "941". Null stays null.
        /// </summary>
        internal static string Normalize3(string zip) => zip?.PadLeft(5, '0').Substring(0, 3);

        /// <summary>
        /// Gives the same result as Normalize3; the Claim path calls this one.
        /// </summary>
        internal static string NormalizeZip3(string zip) => zip?.PadLeft(5, '0').Substring(0, 3);


        #endregion

    }
}
