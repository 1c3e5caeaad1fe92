/*
 * Checks the claim repository against the database, inside a tenant that JobWorld.Make builds for
 * each test. One test adds two claims and a note and reads them back. It then confirms that
 * another tenant's scope cannot see the claim, and deletes an import batch so the claim, its note
 * and the history row are all gone. The other test saves two configuration rules and lists them:
 * by one rule's id, and by the day they were created. Each repository comes from a scope opened
 * with the world's claims, so its reads are limited to that tenant.
 */
using System.Globalization;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Enums;
using Claim = cyrelor.Domain.Entities.ClaimAggregate.Claim;

namespace cyrelor.Tests;

/// <summary>The claim repository's reads and writes the claim jobs use, in a tenant of the test's own.</summary>
[Collection("program")]
public class ClaimRepositoryTests(ProgramFixture program)
{
    [Fact]
    public async Task A_claim_with_its_notes_is_added_read_and_deleted_with_its_upload_batch()
    {
        // One user is enough: it writes the note and the import rows, and its full name is what
        // the note's CreatedByUser must show.
        var w = await JobWorld.Make(program, users: 1);
        await using var scope = program.Scope(w.Claims);
        var claims = scope.ServiceProvider.GetRequiredService<IClaimRepository>();
        var claim = w.NewClaim(101);

        await claims.AddClaimAsync(claim);
        await claims.AddClaimAsync(w.NewClaim(102));
        // The lookup goes by the entity's Id, while ClaimID is the number passed to NewClaim, so
        // 101 proves the right row came back.
        Assert.Equal(101, (await claims.GetClaimsByIdAsync(claim.Id)).ClaimID);
        // Order makes the check independent of the repository's return order; getting exactly 101
        // and 102 also shows the new tenant holds no other claims.
        Assert.Equal([101, 102], (await claims.GetAllClaimsAsync()).Select(c => c.ClaimID).Order());
        Assert.True(await claims.AddClaimNote(new Note { NoteDetail = "Called the payer", ClaimId = claim.Id, CreatedById = w.Users[0].Id }) > 0);
        var note = Assert.Single(await claims.GetClaimNotes(claim.Id, null));
        Assert.Equal(("Called the payer", "Biller 1"), (note.NoteDetail, note.CreatedByUser!.FullName));
        // A scope signed in as the seed tenant's admin gets null for the same Id, which shows that
        // claim reads are limited to the caller's tenant.
        await using (var other = program.Scope(new("TenantId", ProgramFixture.SeedTenantId.ToString()), new(ClaimTypes.NameIdentifier, ProgramFixture.SeedAdminId.ToString())))
            Assert.Null(await other.ServiceProvider.GetRequiredService<IClaimRepository>().GetClaimsByIdAsync(claim.Id));

        var batch = new ClaimImportedHistory { ImportedByID = w.Users[0].Id, ImportedFileName = "ar.xlsx", AppModuleId = w.Module.Id, ImportedClaimsCount = 1 };
        batch.ImportedClaims.Add(new ImportedClaim { ImportedByID = w.Users[0].Id, ImportedClaimId = claim.Id, ImportedFileName = "ar.xlsx", AppModuleId = w.Module.Id });
        await w.Save(program, db => db.ClaimImportedHistory.Add(batch));
        // The batch reaches the claim only through its ImportedClaim row, so the checks below show
        // that deleting by batch and module removes the linked claim and its note too.
        Assert.True(await claims.DeleteFileUploadHistoryAndAllClaims(batch.Id, w.Module.Id) > 0);

        var db = scope.ServiceProvider.GetRequiredService<DatabaseContext>();
        // IgnoreQueryFilters lets these checks see rows that tenant or other query filters would
        // hide, so false here means the rows are gone, not merely filtered out.
        Assert.False(await db.Claims.IgnoreQueryFilters().AnyAsync(c => c.Id == claim.Id));
        Assert.False(await db.Notes.IgnoreQueryFilters().AnyAsync(n => n.ClaimId == claim.Id));
        Assert.False(await db.ClaimImportedHistory.IgnoreQueryFilters().AnyAsync(h => h.Id == batch.Id));
    }

    [Fact]
    public async Task The_rules_listing_through_ef_narrows_to_a_rule_and_to_a_day_of_creation()
    {
        var w = await JobWorld.Make(program, users: 1);
        var rules = new[] { "Commercial first", "Commercial second" }.Select(name => new ClaimConfigurationRule { Rule = name, AppModuleId = w.Module.Id, CreatedById = w.Users[0].Id }).ToArray();
        // Only the second rule gets a detail, linking it to the world's payer-type field and
        // value, so the single listed rule must show that field's name and value.
        rules[1].ClaimConfigurationRuleDetail.Add(new ClaimConfigurationRuleDetail { ClaimConfigurationRuleFieldValueId = w.PayerType.Id, ClaimConfigurationRuleFieldId = w.PayerType.FieldId!.Value, Operation = "equals" });
        await w.Save(program, db => db.ClaimConfigurationRules.AddRange(rules));
        await using var scope = program.Scope(w.Claims);
        var claims = scope.ServiceProvider.GetRequiredService<IClaimRepository>();
        // Lists the module's rules with the given filter and optional rule id; when the result
        // carries no value, the ?. yields null instead of throwing.
        async Task<List<ClaimConfigurationRuleDto>> Listed(ClaimsRulesSearchOptions by, string term, Guid? ruleId = null) =>
            (await claims.GetPagedClaimConfigurationRules(new() { FilterBy = by, SearchTerm = term }, OrderByEnums.SegregationRulesOrderBy.Rule, false, appModuleId: w.Module.Id, ruleId: ruleId)).Value?.Data;

        var one = Assert.Single(await Listed(ClaimsRulesSearchOptions.All, "", rules[1].Id));
        Assert.Equal(("Commercial second", "Payer Type", "Commercial"), (one.Rule, one.ClaimConfigurationRuleDetail.Single().FieldName, one.ClaimConfigurationRuleDetail.Single().FieldValue));
        // Both rules were created during this run, so today's UTC date in MM/dd/yyyy matches both;
        // a date three days back matches none and the listing yields null.
        Assert.Equal(2, (await Listed(ClaimsRulesSearchOptions.Date, DateTime.UtcNow.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture))).Count);
        Assert.Null(await Listed(ClaimsRulesSearchOptions.Date, DateTime.UtcNow.AddDays(-3).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)));
    }
}
