using System.Security.Claims;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Command;
using cyrelor.Application.Interfaces.PaymentValidation;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Application.Responses.PaymentValidation.MERCalculation;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Result;
using static cyrelor.Tests.FeeScheduleTests;

namespace cyrelor.Tests;

/// <summary>MER calculation from fee schedule rules and workbooks; the saved claim snapshots.</summary>
[Collection("program")]
public class MerTests(ProgramFixture program)
{
    /// <summary>
    /// A NY fee schedule (the Facility row is never used; 97014 is an add-on), modifier 50 for
    /// practice division D2, and a NY rule with RVU and unit bundling (add-on logic saved as not
    /// selected); returns the rule's id.
    /// </summary>
    private static async Task<Guid> NyRule(AsyncServiceScope scope, Claim[] claims)
    {
        var module = await Module(scope, claims);
        var feeSchedule = await FeeSchedule(scope, module, "NY PIP",
            ["99213", "NY", 1.5, "", 100, 80, "Non-Facility"],
            ["99213", "NY", 1.5, "", 999, 999, "Facility"],
            ["97110", "NY", 0.5, "", 40, 30, "Non-Facility"],
            ["97014", "NY", 0.2, "", 20, 15, "Non-Facility", "", "", "", "", "", "", "", "", "Y"]);
        var modifier = await Get<IModifierService>(scope).AddModifier(new() { AppModuleId = module, ModifierName = "50",
            ModifierConditions = [new() { ModifierConditionName = "Practice Division", ModifierConditionValue = "D2" }] });
        var rules = Get<IFeeScheduleRuleService>(scope);
        await rules.AddFeeScheduleRule(new() { Rulename = "NY", AppModuleId = module, FeeScheduleId = feeSchedule, IsStateSelected = true, StateId = NewYork,
            IsModifierSelected = true, ModifierId = modifier.Value.Id,
            RVUBundlingLogics = [new() { LogicId = RvuLogic, IsSelected = true }, new() { LogicId = UnitLogic, IsSelected = true }, new() { LogicId = Guid.Parse("6732FAFF-B0C0-4360-83DD-92D5E55BEEA1"), IsSelected = false }] });
        return Assert.Single((await rules.GetFeeScheduleRulesForDDL()).Value).Id;
    }

    /// <summary>
    /// Imports a claims workbook through ImportMERCalculationCommand: charge 1001 (D2, NY) has
    /// three lines, 1002 is D1 in New York (by name), 1003 is in NJ, where no rule applies.
    /// </summary>
    private static async Task<ApiResult<FileUploadResponse>> Import(AsyncServiceScope scope, Claim[] claims, Guid rule) =>
        await Get<ISender>(scope).Send(new ImportMERCalculationCommand
        {
            AppModuleId = await Module(scope, claims), FeeScheduleRuleIds = [rule],
            File = Workbook("claims.xlsx",
                ["Charge ID", "Primary Claim ID", "Practice Division", "State", "Date of Service", "Procedure Code", "Units", "Patient Name"],
                ["1001", "501", "D2", "NY", "2024-05-02", "99213", "1", "Jane Roe"],
                ["1001", "501", "D2", "NY", "2024-05-02", "97110", "3", "Jane Roe"],
                ["1001", "501", "D2", "NY", "2024-05-02", "97014", "2", "Jane Roe"],
                ["1002", "502", "D1", "New York", "2024-05-03", "99213", "1", "John Doe"],
                ["1003", "503", "D2", "NJ", "2024-05-03", "99213", "1", "Ann Poe"])
        });

    [Fact]
    public async Task Each_imported_claim_line_gets_the_amount_its_rule_fee_schedule_modifier_and_bundling_give()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);

        var import = await Import(scope, claims, await NyRule(scope, claims));

        Assert.True(import.IsSuccess, import.Message);
        Assert.Equal("claims.xlsx", import.Value.FileName);
        Assert.EndsWith("_claims.xlsx", import.Value.UploadedFileName);
        var byCharge = import.Value.Claims.ToDictionary(c => c.ChargeID!.Value);
        // D2 (the parser lowercases it; the modifier's "D2" still matches): PAR fees times 1.5
        // (modifier 50). 99213 has the highest RVU: full, 150. 97110: first unit 40*1.5*0.5 (RVU
        // bundling) = 30, two more at half again, 15 + 15. 97014 is an add-on: never bundled, its
        // second unit at half (the add-on logic is not selected): 30 + 15.
        Assert.Equal([150m, 60m, 45m], byCharge[1001].ServiceLines.Select(l => l.MER!.Value));
        Assert.Equal(255m, byCharge[1001].MER);
        // D1 prices at the Non-PAR fee of its state's row; the modifier's condition fails, so no 1.5.
        Assert.Equal(80m, byCharge[1002].MER);
        // No rule fits NJ: the claim keeps the MER the file gave (none, so 0).
        Assert.Equal(0m, byCharge[1003].MER);
    }

    [Fact]
    public async Task A_fee_schedule_workbook_that_cannot_be_read_fails_the_import()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var module = await Module(scope, claims);
        // Notes in two columns past the headers: two blank headers.
        var feeSchedule = await FeeSchedule(scope, module, "NY PIP", ["99213", "NY", 1.5, "", 100, 80, "Non-Facility", "", "", "", "", "", "", "", "", "", "note", "note"]);
        var rule = await Get<IFeeScheduleRuleService>(scope).AddFeeScheduleRule(new() { Rulename = "NY", AppModuleId = module, FeeScheduleId = feeSchedule, RVUBundlingLogics = [] });

        Assert.Equal(ResultStatus.InternalServerError, (await Import(scope, claims, rule.Value.Id)).Status);
    }

    [Fact]
    public async Task The_claims_of_an_import_are_saved_listed_by_page_shown_in_the_upload_history_and_deleted_as_a_batch()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var snapshots = Get<IClaimSnapshotService>(scope);
        var import = (await Import(scope, claims, await NyRule(scope, claims))).Value;
        var file = import.UploadedFileName;

        Assert.True((await snapshots.AddClaimSnapshotsAsync(import)).IsSuccess);

        var page = await snapshots.GetClaimsByFilter(new() { PageSize = 1 }, OrderByEnums.GetMerClaimsOrderBy.ChargeId, orderByDesc: false);
        Assert.Equal((3, 3, true), (page.Value.TotalCount, page.Value.TotalPages, page.Value.HasNext));
        var first = Assert.Single((List<ClaimSnapshotForMER>)page.Value.Data);
        Assert.Equal((1001L, 501, 255m), (first.ChargeID, first.ClaimID, first.MER));
        Assert.Equal([45m, 60m, 150m], first.ServiceLines.Select(l => l.MER!.Value).Order());
        Assert.Equal(502, Assert.Single(Rows<ClaimSnapshotForMER>(await snapshots.GetClaimsByFilter(new() { FilterBy = ClaimSearchOptions.PatientName, SearchTerm = "Doe" }, OrderByEnums.GetMerClaimsOrderBy.NoSort))).ClaimID);

        var upload = Assert.Single(Rows<ImportedClaimHistoryResponse>(await snapshots.GetFilteredFileUploadHistory(new(), OrderByEnums.GetMerClaimHistoryOrderBy.ImportedAt)));
        Assert.Equal(("claims.xlsx", file, 3), (upload.FileName, upload.UniqueFileName, upload.ImportedClaims));
        Assert.False(string.IsNullOrEmpty(upload.ImportedBy));
        // In the tenant admin's settings (dd/MM/yyyy hh:mm tt), which a registered tenant has.
        Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d [AP]M$", upload.ImportedAt);

        Assert.True((await snapshots.DeleteFileUploadHistoryAndAllClaims(file)).IsSuccess);
        Assert.Equal(ResultStatus.NotFound, (await snapshots.GetClaimsByFilter(new(), OrderByEnums.GetMerClaimsOrderBy.NoSort)).Status);
        Assert.Equal(ResultStatus.NotFound, (await snapshots.GetFilteredFileUploadHistory(new(), OrderByEnums.GetMerClaimHistoryOrderBy.NoSort)).Status);
    }
}
