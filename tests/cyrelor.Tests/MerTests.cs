using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces.MERCalculation;
using cyrelor.Application.Interfaces.PaymentValidation;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Shared.Enums;
using static cyrelor.Tests.FeeScheduleTests;

namespace cyrelor.Tests;

/// <summary>MER calculation from fee schedule rules and workbooks; the saved claim snapshots.</summary>
[Collection("program")]
public class MerTests(ProgramFixture program)
{
    /// <summary>
    /// A NY fee schedule (the Facility row is never used; 97014 is an add-on), modifier 50 for
    /// practice division d2, and a NY rule with RVU and unit bundling; returns the rule's id.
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
            ModifierConditions = [new() { ModifierConditionName = "Practice Division", ModifierConditionValue = "d2" }] });
        var rules = Get<IFeeScheduleRuleService>(scope);
        await rules.AddFeeScheduleRule(new() { Rulename = "NY", AppModuleId = module, FeeScheduleId = feeSchedule, IsStateSelected = true, StateId = NewYork,
            IsModifierSelected = true, ModifierId = modifier.Value.Id,
            RVUBundlingLogics = [new() { LogicId = RvuLogic, IsSelected = true }, new() { LogicId = UnitLogic, IsSelected = true }] });
        return Assert.Single((await rules.GetFeeScheduleRulesForDDL()).Value).Id;
    }

    private static ClaimSnapshotForMER Snapshot(int claimId, string division, string state, params (string Cpt, string Units)[] lines) => new()
    {
        ClaimID = claimId, ChargeID = claimId, PracticeDivision = division, State = state, LocationName = "", DateOfService = new DateTime(2024, 5, 2),
        PatientName = $"Patient {claimId}", ServiceLines = lines.Select(l => new MERServiceLine { CPT = l.Cpt, Units = l.Units }).ToList()
    };

    [Fact]
    public async Task Each_claim_line_gets_the_amount_its_rule_fee_schedule_modifier_and_bundling_give()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var rule = await NyRule(scope, claims);
        var bundled = Snapshot(1001, "d2", "NY", ("99213", "1"), ("97110", "3"), ("97014", "2"));
        var single = Snapshot(1002, "d1", "NY", ("99213", "1"));
        var elsewhere = Snapshot(1003, "d2", "NJ", ("99213", "1"));

        await Get<IMERCalculationService>(scope).CalculateMerAsync([bundled, single, elsewhere], [rule]);

        // d2: PAR fees times 1.5 (modifier 50, its condition met). 99213 has the highest RVU: full.
        // 97110: first unit 40*1.5*0.5 (RVU bundling) = 30, two more at half again = 15 + 15.
        // 97014 is an add-on: never bundled, its second unit at half: 30 + 15.
        Assert.Equal([150m, 60m, 45m], bundled.ServiceLines.Select(l => l.MER!.Value));
        Assert.Equal(255m, bundled.MER);
        // d1 prices at the Non-PAR fee; the modifier's condition fails, so no 1.5.
        Assert.Equal(80m, single.MER);
        Assert.Null(elsewhere.MER);
    }

    [Fact]
    public async Task The_claims_of_an_import_are_saved_listed_by_page_shown_in_the_upload_history_and_deleted_as_a_batch()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var snapshots = Get<IClaimSnapshotService>(scope);
        var file = $"uploads/{Guid.NewGuid()}_claims.xlsx";
        List<ClaimSnapshotForMER> imported = [Snapshot(2001, "d2", "NY", ("99213", "1"), ("97110", "2")), Snapshot(2002, "d2", "NY", ("97110", "1"))];
        imported[0].MER = 250m;
        imported[1].MER = 40m;

        Assert.True((await snapshots.AddClaimSnapshotsAsync(new() { FileName = "claims.xlsx", UploadedFileName = file, Claims = imported })).IsSuccess);

        var page = await snapshots.GetClaimsByFilter(new() { PageSize = 1 }, OrderByEnums.GetMerClaimsOrderBy.Mer);
        Assert.Equal((2, 2, true), (page.Value.TotalCount, page.Value.TotalPages, page.Value.HasNext));
        var top = Assert.Single((List<ClaimSnapshotForMER>)page.Value.Data);
        Assert.Equal((2001, 250m), (top.ClaimID, top.MER));
        Assert.Equal(["97110", "99213"], top.ServiceLines.Select(l => l.CPT).Order());
        Assert.Equal(2002, Assert.Single(Rows<ClaimSnapshotForMER>(await snapshots.GetClaimsByFilter(new() { FilterBy = ClaimSearchOptions.PatientName, SearchTerm = "2002" }, OrderByEnums.GetMerClaimsOrderBy.NoSort))).ClaimID);

        var upload = Assert.Single(Rows<ImportedClaimHistoryResponse>(await snapshots.GetFilteredFileUploadHistory(new(), OrderByEnums.GetMerClaimHistoryOrderBy.ImportedAt)));
        Assert.Equal(("claims.xlsx", file, 2), (upload.FileName, upload.UniqueFileName, upload.ImportedClaims));
        Assert.False(string.IsNullOrEmpty(upload.ImportedBy));
        // In the tenant admin's settings (dd/MM/yyyy hh:mm tt), which a registered tenant has.
        Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d [AP]M$", upload.ImportedAt);

        Assert.True((await snapshots.DeleteFileUploadHistoryAndAllClaims(file)).IsSuccess);
        Assert.Equal(ResultStatus.NotFound, (await snapshots.GetClaimsByFilter(new(), OrderByEnums.GetMerClaimsOrderBy.NoSort)).Status);
        Assert.Equal(ResultStatus.NotFound, (await snapshots.GetFilteredFileUploadHistory(new(), OrderByEnums.GetMerClaimHistoryOrderBy.NoSort)).Status);
    }
}
