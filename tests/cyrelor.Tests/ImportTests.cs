/*
 * Integration tests that send Insurance AR imports and sample file downloads through MediatR's
 * ISender, inside a DI scope built from the claims of a newly signed-in tenant. MakeAr seeds the
 * tenant's module with a payer type field, a routing rule for "Clinic A", a biller role with a
 * Commercial workload rule, and the biller's payer type. The Ar record turns rows into an import
 * command for that module. Each test then checks what the import saved, updated, routed or stored,
 * reading it back through the DatabaseContext, the file parser, the claim service or the storage
 * service. Workbook and Module come from FeeScheduleTests through the static import.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Command;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Role;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.BackgroundJob;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Enums;
using static cyrelor.Tests.FeeScheduleTests;

namespace cyrelor.Tests;

/// <summary>Insurance AR imports and sample file downloads, sent through MediatR.</summary>
[Collection("program")]
public class ImportTests(ProgramFixture program)
{
    /// <summary>
    /// The tenant's "Insurance AR D1" with payer types Commercial and Medicare, a rule routing the
    /// claims of "Clinic A" and a biller of a role that a workload rule gives the Commercial
    /// claims, with room for them.
    /// </summary>
    internal sealed record Ar(Guid Module, User Admin, User Biller, ClaimConfigurationRule Rule, ClaimConfigurationRuleFieldValue Commercial)
    {
        /// <summary>An import of the Commercial claims of a workbook with these rows.</summary>
        public ImportInsuranceARFileCommand Import(string name, params object[][] rows) => new()
        {
            AppModuleId = Module, PayerTyeIdList = [Commercial.Id],
            File = Workbook(name, [["Charge ID", "Primary Claim ID", "Practice Name", "Payer Type", "Patient Name", "Charge Amount", "Total Payment"], .. rows])
        };
    }

    /// <summary>
    /// All entities are added first and saved in one SaveChangesAsync at the end. The "Practice
    /// Name" field and the "Clinic A" value get their ids up front because the rule detail refers
    /// to them by id. The Payer Type field and the "Commercial" value are linked to the workload
    /// detail and to UserPayerType through navigation properties instead.
    /// </summary>
    internal static async Task<Ar> MakeAr(AsyncServiceScope scope, System.Security.Claims.Claim[] claims)
    {
        var db = Get<DatabaseContext>(scope);
        var module = await Module(scope, claims, "Insurance AR D1");
        // The admin is the scope's current user, loaded from Users so the rule and the workload
        // rule can record it as their creator.
        var admin = await db.Users.FindAsync(Get<ICurrentUserProvider>(scope).GetCurrentUser().Id);
        var (commercial, clinicA) = (new ClaimConfigurationRuleFieldValue { FieldValue = "Commercial", ModuleId = module }, new ClaimConfigurationRuleFieldValue { Id = Guid.NewGuid(), FieldValue = "Clinic A", ModuleId = module });
        var payerType = new ClaimConfigurationRuleField { FieldName = "Payer Type", ModuleId = module, ClaimConfigurationRuleFieldValues = [commercial, new() { FieldValue = "Medicare", ModuleId = module }] };
        var practice = new ClaimConfigurationRuleField { Id = Guid.NewGuid(), FieldName = "Practice Name", ModuleId = module, ClaimConfigurationRuleFieldValues = [clinicA] };
        // The role is created through IRoleService with room for 5 claims a day. It is then loaded
        // from Roles so the biller and the workload rule can point at the tracked entity.
        var created = await Get<IRoleService>(scope).CreateRole(new CreateRoleRequest { Name = "Billers", PerDayClaimCapacity = 5, AssignedModuleIds = [module] });
        var role = (await db.Roles.FindAsync(created.Value.Id))!;
        var biller = JobWorld.NewUser("Biller", role);
        var rule = new ClaimConfigurationRule { Rule = "Clinic A", AppModuleId = module, CreatedById = admin!.Id };
        // The rule matches a claim whose Practice Name equals "Clinic A". LogicalOperator is empty
        // because this is the rule's only detail.
        rule.ClaimConfigurationRuleDetail.Add(new() { ClaimConfigurationRuleFieldId = practice.Id, ClaimConfigurationRuleFieldValueId = clinicA.Id, Operation = "==", LogicalOperator = "" });
        var workload = new WorkLoadManagementRule { Role = role, AppModuleId = module, IsActive = true, CreatedByID = admin.Id, RuleName = "Commercial" };
        // The workload rule's single condition is Payer Type equals Commercial. The UserPayerType
        // added below links the biller to that same value.
        workload.WorkLoadManagementRuleDetails.Add(new() { ClaimConfigurationRuleField = payerType, ClaimConfigurationRuleFieldValue = commercial, Operation = "Equals", LogicalOperator = "==", CreatedByID = admin.Id });
        db.AddRange(payerType, practice, biller, rule, workload, new UserPayerType { User = biller, PayerType = commercial });
        await db.SaveChangesAsync();
        return new Ar(module, admin, biller, rule, commercial);
    }

    [Fact]
    public async Task An_AR_workbook_saves_its_ruled_claims_records_the_batch_stores_the_file_and_assigns_the_claims()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var db = Get<DatabaseContext>(scope);
        var ar = await MakeAr(scope, claims);
        var (module, admin, biller, rule, commercial) = ar;
        // A biller whose only leave is a half day still takes claims.
        db.UserLeaves.Add(new() { UserId = biller.Id, StartDate = DateTime.UtcNow.Date, EndDate = DateTime.UtcNow.Date, IsHalfLeave = true });
        await db.SaveChangesAsync();
        // A local builder lets the same four rows be sent again under other file names.
        ImportInsuranceARFileCommand Import(string name) => ar.Import(name,
            ["100", "501", "Clinic A", "Commercial", "Jane Roe", "$10.00", "4"],
            ["100", "501", "Clinic A", "Commercial", "Jane Roe", "$20.00", "6"],
            // No rule routes Clinic B: not saved. Medicare is not among the payer types asked for: left out.
            ["200", "502", "Clinic B", "Commercial", "John Doe", "$40.00", "0"],
            ["300", "503", "Clinic A", "Medicare", "Ann Poe", "$50.00", "0"]);

        var import = await Get<ISender>(scope).Send(Import("ar.XLSX"));

        Assert.True(import.IsSuccess, import.Message);
        // Only charge 100 is imported. Clinic B has no rule, and the Medicare row is outside the
        // requested payer types, so there is one claim and it is Commercial.
        Assert.Equal((1, 10m, 1, 10m), (import.Value.TotalImportedClaims, import.Value.TotalImportedClaimsBalance, import.Value.TotalCommercialClaims, import.Value.TotalCommercialClaimsBalance));
        // Clearing the tracker makes the next queries load what the import committed, not
        // instances this context already tracks.
        db.ChangeTracker.Clear();
        var saved = await db.Claims.Include(c => c.ServiceLines).Include(c => c.ClaimAssignments).Where(c => c.AppModuleId == module).SingleAsync();
        // The two rows with Charge ID 100 merge into one claim with two service lines. Its
        // ChargeAmount is 10 + 20 = 30, and the "Clinic A" rule routed it.
        Assert.Equal(("100", 30m, 2, rule.Id, commercial.Id, "Commercial"), (saved.ChargeID, saved.ChargeAmount, saved.ServiceLines.Count, saved.RuleID, saved.PayerTypeId!.Value, saved.PayerType));
        // The Commercial workload rule assigns the claim to the biller even though the biller has
        // a half-day leave today.
        Assert.Equal(biller.Id, Assert.Single(saved.ClaimAssignments).AssignedUserId);
        var batch = await db.ClaimImportedHistory.Include(h => h.ImportedClaims).SingleAsync(h => h.AppModuleId == module);
        // The batch records the uploaded file name, one imported claim that points at the saved
        // claim, and the admin as importer.
        Assert.Equal(("ar.XLSX", 1, saved.Id, admin.Id), (batch.ImportedFileName, batch.ImportedClaimsCount, Assert.Single(batch.ImportedClaims).ImportedClaimId!.Value, batch.ImportedByID!.Value));
        Assert.StartsWith("uploads/", batch.UniqueFileName);
        // The URL object is read through dynamic for its Location. Fetching it over HTTP proves
        // the stored upload exists and is not empty.
        string url = ((dynamic)await Get<IFileStorageService>(scope).GetFileUrlAsync(batch.UniqueFileName)).Location;
        Assert.NotEmpty(await new HttpClient().GetByteArrayAsync(url));

        // The same file again updates the stored claim in place.
        Assert.Equal("Financial information has been applied to 1 previously recorded claims.", (await Get<ISender>(scope).Send(Import("ar.xlsx"))).Value.UpdateMessage);
        // "ar.xlsx" differs from the first name only in the case of its extension, and the claim
        // count stays at one.
        Assert.Equal(1, await db.Claims.CountAsync(c => c.AppModuleId == module));
        // Any other extension: the parser refuses it and nothing is found to import.
        var refused = await Get<ISender>(scope).Send(Import("ar.txt"));
        Assert.Equal((ResultStatus.NotFound, "No valid records found."), (refused.Status, refused.Message));
        // Two charges of one patient, clinic and payer: a new import updates each by its Charge ID.
        foreach (var amount in new[] { "$10.00", "$20.00" })
            Assert.True((await Get<ISender>(scope).Send(ar.Import("ar.xlsx", ["400", "504", "Clinic A", "Commercial", "Jane Roe", amount, "0"], ["500", "505", "Clinic A", "Commercial", "Jane Roe", "$5.00", "0"]))).IsSuccess);
        // Charge 400 ends at 20, the second import's amount, not 10 + 20. An update replaces the
        // amount rather than adding to it, while charge 100 keeps the 30 from its first import.
        Assert.Equal([("100", 30m), ("400", 20m), ("500", 5m)], (await db.Claims.Where(c => c.AppModuleId == module).OrderBy(c => c.ChargeID).ToListAsync()).Select(c => (c.ChargeID, c.ChargeAmount)));
    }

    /// <summary>A .csv holding these rows, the first being the headers.</summary>
    internal static IFormFile Csv(string name, params object[][] rows)
    {
        // Cells are joined with commas and rows with CRLF, without quoting, so no cell may contain
        // a comma, a quote or a line break.
        var bytes = System.Text.Encoding.UTF8.GetBytes(string.Join("\r\n", rows.Select(r => string.Join(",", r))));
        // Headers is set before ContentType because FormFile keeps the content type in its
        // Headers, which are null by default. The initializer assigns them in this order.
        return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", name) { Headers = new HeaderDictionary(), ContentType = "text/csv" };
    }

    [Fact]
    public async Task A_csv_imports_each_claim_described_by_its_largest_line_and_listed_in_the_tab_of_its_claim_type()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var ar = await MakeAr(scope, claims);

        object[][] rows =
        [
            ["Charge ID", "Primary Claim ID", "Practice Name", "Payer Type", "Charge Amount", "Procedure Code", "Units", "Claim Type"],
            ["100", "501", "Clinic A", "Commercial", "$150.00", "99213", "2", "0"],
            ["100", "501", "Clinic A", "Commercial", "$90.50", "97110", "1", "0"],
            ["200", "502", "Clinic B", "Medicare", "$40.00", "99215", "1", "4"]
        ];
        // The same rows as .csv and as .xlsx give the same claims and MER snapshots (all but ids and times).
        var parser = Get<IFileParserService>(scope);
        // Removes each "Id" and "CreatedAt" property that has a JSON string value. Two parses of
        // one sheet then compare equal, even though each parse makes new ids and times.
        static string Json(object records) => System.Text.RegularExpressions.Regex.Replace(System.Text.Json.JsonSerializer.Serialize(records), "\"(Id|CreatedAt)\":\"[^\"]*\"", "");
        // Both calls get the same rule id (Guid.Empty), an empty list and a null last argument, so
        // only the file format differs.
        Assert.Equal(Json(await parser.ProcessFileAsync(Workbook("ar.xlsx", rows).OpenReadStream(), ".xlsx", Guid.Empty, ar.Admin, ar.Module, [], null!)),
            Json(await parser.ProcessFileAsync(Csv("ar.csv", rows).OpenReadStream(), ".csv", Guid.Empty, ar.Admin, ar.Module, [], null!)));
        Assert.Equal(Json(await parser.ProcessFileForMERAsync(Workbook("ar.xlsx", rows).OpenReadStream(), ".xlsx", Guid.Empty, ar.Admin, ar.Module)),
            Json((await parser.ProcessFileForMERAsync(Csv("ar.csv", rows).OpenReadStream(), ".csv", Guid.Empty, ar.Admin, ar.Module))!));
        // The MER parse routes by the module's rules too, so a rule id keeps Clinic A's claim.
        Assert.Equal([100L], (await parser.ProcessFileForMERAsync(Csv("ar.csv", rows).OpenReadStream(), ".csv", ar.Rule.Id, ar.Admin, ar.Module))!.Claims.Select(c => c.ChargeID));

        // The same rows go as a .csv through the full import command. Only Commercial is asked
        // for, so the Medicare row with charge 200 is left out.
        var import = await Get<ISender>(scope).Send(new ImportInsuranceARFileCommand { AppModuleId = ar.Module, PayerTyeIdList = [ar.Commercial.Id], File = Csv("ar.csv", rows) });

        Assert.True(import.IsSuccess, import.Message);
        // A single claim remains: the two charge-100 lines merged.
        var saved = await Get<DatabaseContext>(scope).Claims.SingleAsync(c => c.AppModuleId == ar.Module);
        // The larger line (150.00, though "90.50" sorts above it as text) gives the code and units.
        Assert.Equal((240.50m, "99213", 2, "0"), (saved.ChargeAmount, saved.ProcedureCode, saved.Units, saved.ClaimType));
        // Claim type 0 is commercial.
        var tab = await Get<IClaimService>(scope).GetCommercialClaimsByFilter(CommercialStatusEnum.Assigned, new());
        Assert.True(tab.IsSuccess, tab.Message);
        // The claim is listed under Assigned in the commercial tab, with its Primary Claim ID,
        // 501, as ClaimID.
        Assert.Equal(501, Assert.Single(((CommercialClaimsResponse)tab.Value.Data).Claims).ClaimID);
    }

    [Fact]
    public async Task An_import_routes_by_every_rule_of_the_module()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var db = Get<DatabaseContext>(scope);
        var ar = await MakeAr(scope, claims);
        // The Practice Name field's id, taken from the seeded rule's only detail, so the new
        // values and details use the same field.
        var practice = ar.Rule.ClaimConfigurationRuleDetail.Single().ClaimConfigurationRuleFieldId;
        // Ten rules more than "Clinic A", each routing its own clinic: eleven in all.
        for (var n = 1; n <= 10; n++)
        {
            // Each new value is tied to the practice field through FieldId, and the rule detail
            // refers to it through its preset Id.
            var clinic = new ClaimConfigurationRuleFieldValue { Id = Guid.NewGuid(), FieldId = practice, FieldValue = $"Clinic {n}", ModuleId = ar.Module };
            var rule = new ClaimConfigurationRule { Rule = $"Clinic {n}", AppModuleId = ar.Module, CreatedById = ar.Admin.Id };
            rule.ClaimConfigurationRuleDetail.Add(new() { ClaimConfigurationRuleFieldId = practice, ClaimConfigurationRuleFieldValueId = clinic.Id, Operation = "==", LogicalOperator = "" });
            db.AddRange(clinic, rule);
        }
        await db.SaveChangesAsync();

        // Row n has Charge ID 100 + n and Primary Claim ID 500 + n. Row 0 is "Clinic A" and rows 1
        // to 10 are "Clinic 1" to "Clinic 10", so each of the eleven rules gets one row.
        var import = await Get<ISender>(scope).Send(ar.Import("ar.xlsx", Enumerable.Range(0, 11)
            .Select(n => new object[] { $"{100 + n}", $"{500 + n}", n == 0 ? "Clinic A" : $"Clinic {n}", "Commercial", "Jane Roe", "$10.00", "0" }).ToArray()));

        Assert.True(import.IsSuccess, import.Message);
        // All eleven rows are imported, so no rule of the module goes unused.
        Assert.Equal(11, import.Value.TotalImportedClaims);
        // Two rules of two conditions, "Clinic B" or "Clinic C" and "Jane Roe": each is judged on its own conditions.
        var (patientName, janeRoe) = (Guid.NewGuid(), new ClaimConfigurationRuleFieldValue { Id = Guid.NewGuid(), FieldValue = "Jane Roe", ModuleId = ar.Module });
        // A new Patient Name field with the single value "Jane Roe", used as the second condition
        // of both rules below.
        db.Add(new ClaimConfigurationRuleField { Id = patientName, FieldName = "Patient Name", ModuleId = ar.Module, ClaimConfigurationRuleFieldValues = [janeRoe] });
        foreach (var clinic in new[] { "Clinic B", "Clinic C" })
        {
            var value = new ClaimConfigurationRuleFieldValue { Id = Guid.NewGuid(), FieldId = practice, FieldValue = clinic, ModuleId = ar.Module };
            var rule = new ClaimConfigurationRule { Rule = clinic, AppModuleId = ar.Module, CreatedById = ar.Admin.Id };
            // IsConditionStart on the clinic detail and IsConditionEnd on the patient detail,
            // which comes second by DisplayOrder, put the pair into one group joined by AND.
            rule.ClaimConfigurationRuleDetail.Add(new() { ClaimConfigurationRuleFieldId = practice, ClaimConfigurationRuleFieldValueId = value.Id, Operation = "==", LogicalOperator = "", IsConditionStart = true });
            rule.ClaimConfigurationRuleDetail.Add(new() { ClaimConfigurationRuleFieldId = patientName, ClaimConfigurationRuleFieldValueId = janeRoe.Id, Operation = "==", LogicalOperator = "AND", IsConditionEnd = true, DisplayOrder = 1 });
            db.AddRange(value, rule);
        }
        await db.SaveChangesAsync();
        import = await Get<ISender>(scope).Send(ar.Import("ar.xlsx", ["200", "502", "Clinic B", "Commercial", "Jane Roe", "$10.00", "0"], ["300", "503", "Clinic C", "Commercial", "Jane Roe", "$10.00", "0"]));
        // Both rows are imported, each matched by the rule that names its clinic together with
        // Jane Roe.
        Assert.Equal(2, import.Value.TotalImportedClaims);
    }

    [Fact]
    public async Task Each_sample_file_downloads_through_its_signed_url()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        // Enum.GetValues gives every DownloadFileEnum member, so each member needs a matching
        // SampleFiles/{name}.xlsx in the test output directory.
        foreach (var sample in Enum.GetValues<DownloadFileEnum>())
        {
            // Every sample is requested in the same tenant scope, one command for each enum value.
            var download = await Get<ISender>(scope).Send(new DownloadFileCommand { FileId = sample });

            Assert.True(download.IsSuccess, download.Message);
            // The downloaded bytes must equal the local copy byte for byte. Url is cast to string
            // before it is passed to GetByteArrayAsync.
            Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "SampleFiles", $"{sample}.xlsx")),
                await new HttpClient().GetByteArrayAsync((string)download.Value.Url));
        }
    }
}
