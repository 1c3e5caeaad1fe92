/*
 * Tests ClaimService's configuration pages for an admin of a newly registered tenant: upload
 * history, claim statuses and reasons, resolutive steps, transferred departments, segregation
 * rules, rule fields and values, payer types, and exports. Each test makes a tenant, opens a scope
 * with its claims, and resolves the service and DatabaseContext from that scope through Get. Rows
 * unwraps a paged result into a list, or fails the test with the service's message. AsClerk
 * repeats a call as a second, less privileged user, so tests can check what that user is shown.
 * RepositoryLog collects what the claim repository logs, so a test can assert that nothing was
 * logged.
 */
using System.Collections.Concurrent;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OfficeOpenXml;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Result;
using static cyrelor.Shared.Enums.OrderByEnums;
using static cyrelor.Tests.FeeScheduleTests;
using static cyrelor.Tests.ImportTests;

namespace cyrelor.Tests;

/// <summary>ClaimService's configuration pages, upload history and exports for a registered tenant's admin.</summary>
[Collection("program")]
public class ClaimConfigurationTests(ProgramFixture program)
{
    /// <summary>
    /// The date is taken in UTC as MM/dd/yyyy, the form the date filters here take. It is computed
    /// once for the whole class.
    /// </summary>
    private static readonly string Today = DateTime.UtcNow.ToString("MM/dd/yyyy");

    /// <summary>
    /// The result is dynamic so that any result type with IsSuccess, Value.Data and Message will
    /// do. A failed result throws with the service's message, so the test report shows why the call
    /// failed rather than a cast error.
    /// </summary>
    private static List<T> Rows<T>(dynamic result) => result.IsSuccess ? ((IEnumerable<T>)result.Value.Data).ToList() : throw new Xunit.Sdk.XunitException((string)result.Message);

    /// <summary>A call by a new user of the tenant's "User" role, with default permissions (own rows only) on these sub-modules of the module. The caller's scope loses its request, so it comes last.</summary>
    private async Task<T> AsClerk<T>(System.Security.Claims.Claim[] claims, Guid module, Func<IClaimService, Task<T>> call, params string[] subModules)
    {
        await using var scope = program.Scope(claims);
        var db = Get<DatabaseContext>(scope);
        // The tenant is read from the signed-in claims. The clerk is given that tenant's "User"
        // role, not the admin's role.
        var tenant = claims.Single(c => c.Type == "TenantId");
        var clerk = JobWorld.NewUser("Clerk", await db.Roles.SingleAsync(r => r.TenantId == Guid.Parse(tenant.Value) && r.Name == "User"));
        // One Permission row with default flags is added per sub-module title, and each sub-module
        // is found among the module's children by title. With no titles given, the clerk's role
        // gets no permission in the module.
        db.AddRange([clerk, .. subModules.Select(title => new Permission { Role = clerk.Role, AppModuleId = db.AppModules.Single(m => m.ParentId == module && m.Title == title).Id })]);
        await db.SaveChangesAsync();
        // The new scope carries only the tenant claim and the clerk's id, so the call runs as the
        // clerk and not as the admin.
        await using var asClerk = program.Scope(tenant, new(System.Security.Claims.ClaimTypes.NameIdentifier, clerk.Id.ToString()));
        return await call(Get<IClaimService>(asClerk));
    }

    [Fact]
    public async Task Upload_history_lists_and_drills_down_the_batches_downloads_a_file_and_deletes_a_batch_with_its_claims()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        // MakeAr sets up an AR module with an admin and a biller, and returns its Import request
        // builder.
        var ar = await MakeAr(scope, claims);
        var service = Get<IClaimService>(scope);
        // Each file holds one claim. The fifth value is the patient, which is why the stored sheet
        // is read at column 5 below.
        foreach (var (name, charge, patient) in new[] { ("january.xlsx", "100", "Jane Roe"), ("february.xlsx", "200", "John Doe") })
            Assert.True((await Get<ISender>(scope).Send(ar.Import(name, [charge, "501", "Clinic A", "Commercial", patient, "$10.00", "0"]))).IsSuccess);

        var page = (await service.GetFilteredFileUploadHistory(new() { PageSize = 1 }, ar.Module, GetClaimHistoryOrderBy.FileName, false)).Value;
        // "february" sorts before "january" by name, so it is the one row on the first of two
        // pages of one row each.
        Assert.Equal((2, 2, "february.xlsx"), (page.TotalCount, page.TotalPages, Assert.Single((IEnumerable<ImportedClaimHistoryResponse>)page.Data).FileName));
        var january = Assert.Single(Rows<ImportedClaimHistoryResponse>(await service.GetFilteredFileUploadHistory(new() { FilterBy = ImportedClaimSearchOptions.FileName, SearchTerm = "jan" }, ar.Module, GetClaimHistoryOrderBy.NoSort)));
        // The january batch imported one claim, and the admin imported it.
        Assert.Equal((1, ar.Admin.Id), (january.ImportedClaims, january.ImportedByID!.Value));
        Assert.Equal(2, Rows<ImportedClaimHistoryResponse>(await service.GetFilteredFileUploadHistory(new() { FilterBy = ImportedClaimSearchOptions.Date, SearchTerm = Today }, ar.Module, GetClaimHistoryOrderBy.NoSort)).Count);

        // The per-user history takes the day as yyyy-MM-dd, unlike the MM/dd/yyyy filters.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var byUser = (AssignedClaimsByUserResponses)(await service.GetFileUploadHistoryByUser(today, new(), "january.xlsx", ar.Admin.Id)).Value.Data;
        // The biller is counted with 2 assigned claims, one from each file, while the january
        // file's own totals count its 1 claim, assigned.
        Assert.Equal((ar.Biller.Id, 2), (Assert.Single(byUser.AssignedClaimsByUserResponseList).AssignedUserId!.Value, byUser.AssignedClaimsByUserResponseList.Single().AssignedClaimsCount));
        Assert.Equal((1, 1, 0), (byUser.ImportedClaimsCount.TotalClaims, byUser.ImportedClaimsCount.AssignedClaims, byUser.ImportedClaimsCount.UnAssignedClaims));
        var assigned = Rows<AssignedClaimsByUserDetailResponse>(await service.GetFileUploadHistoryByAssignedClaims(ar.Biller.Id, today, TabbedClaimSearchOptions.All, new()));
        Assert.Equal(["Jane Roe", "John Doe"], assigned.Select(c => c.PatientName).Order());

        var download = await service.DownloadImportedFile("january.xlsx");
        Assert.True(download.IsSuccess, download.Message);
        // The stored file is fetched from the returned URL and opened. Row 2 is the first data row
        // under the header.
        using (var stored = new ExcelPackage(new MemoryStream(await new HttpClient().GetByteArrayAsync((string)download.Value.Url))))
            Assert.Equal("Jane Roe", stored.Workbook.Worksheets.First().Cells[2, 5].Text);

        // Deleting the january batch removes its claim, which leaves only february's charge "200"
        // in the module.
        Assert.True((await service.DeleteFileUploadHistoryAndAllClaims(january.Id, ar.Module)).IsSuccess);
        var db = Get<DatabaseContext>(scope);
        Assert.Equal(["200"], await db.Claims.Where(c => c.AppModuleId == ar.Module).Select(c => c.ChargeID).ToListAsync());
        // The batch is already gone, so a second delete gives BadRequest.
        Assert.Equal(ResultStatus.BadRequest, (await service.DeleteFileUploadHistoryAndAllClaims(january.Id, ar.Module)).Status);
        // The claim left goes with its service lines, assignment and import record.
        var deleted = await service.DeleteClaims(ar.Module);
        Assert.True(deleted.IsSuccess, deleted.Message);
        Assert.False(await db.Claims.AnyAsync(c => c.AppModuleId == ar.Module));
    }

    [Fact]
    public async Task Claim_statuses_and_reasons_are_added_listed_filtered_read_renamed_switched_and_deleted()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var service = Get<IClaimService>(scope);
        var module = await Module(scope, claims, "Insurance AR D1");
        foreach (var name in new[] { "Denied", "Appealed" })
        {
            // Each status and reason is added to this module. Both names are reused for a status
            // and for a reason.
            Assert.True((await service.AddClaimsStatus(new() { StatusName = name, AppModuleId = module })).IsSuccess);
            Assert.True((await service.AddClaimsReason(new() { ReasonName = name + " reason", AppModuleId = module })).IsSuccess);
        }

        var status = Rows<ClaimsStatusResponse>(await service.GetClaimsStatuses()).Single(s => s.Status == "Denied");
        // A Last3Months filter takes either one MM/dd/yyyy date or two joined by a comma. Here
        // both the single day and yesterday-to-today find both statuses, sorted by name.
        Assert.Equal(["Appealed", "Denied"], Rows<ClaimsStatusResponse>(await service.GetClaimsStatusesByFilter(new() { FilterBy = ClaimsStatusesSearchOptions.Last3Months, SearchTerm = Today }, module, GetClaimStatusOrderBy.Name, false)).Select(s => s.Status));
        Assert.Equal(["Appealed", "Denied"], Rows<ClaimsStatusResponse>(await service.GetClaimsStatusesByFilter(new() { FilterBy = ClaimsStatusesSearchOptions.Last3Months, SearchTerm = $"{DateTime.UtcNow.AddDays(-1):MM/dd/yyyy},{Today}" }, module, GetClaimStatusOrderBy.Name, false)).Select(s => s.Status));
        // The status-name filter matches a part of the name: "Den" finds only Denied.
        Assert.Equal(["Denied"], Rows<ClaimsStatusResponse>(await service.GetClaimsStatusesByFilter(new() { FilterBy = ClaimsStatusesSearchOptions.StatusName, SearchTerm = "Den" }, module, GetClaimStatusOrderBy.Name, false)).Select(s => s.Status));
        Assert.True((await service.UpdateClaimsStatusName(status.Id, "Rejected")).IsSuccess);
        Assert.True((await service.UpdateClaimsStatusStatus(status.Id, ClaimsStatusStatusEnum.InActive)).IsSuccess);
        var read = (await service.GetClaimsStatusById(status.Id)).Value;
        // After the rename and the switch the stored status reads "Rejected" and InActive.
        Assert.Equal(("Rejected", ClaimsStatusStatusEnum.InActive), (read.Status, read.IsActive));
        Assert.True((await service.DeleteClaimsStatus(status.Id)).IsSuccess);
        // Reading a deleted status by id gives NotFound.
        Assert.Equal(ResultStatus.NotFound, (await service.GetClaimsStatusById(status.Id)).Status);

        var reason = Rows<ClaimsReasonResponse>(await service.GetClaimsReasons()).Single(r => r.Reason == "Denied reason");
        Assert.Equal(reason.Id, Assert.Single(Rows<ClaimsReasonResponse>(await service.GetClaimsReasonsByFilter(new() { FilterBy = ClaimsReasonsSearchOptions.Name, SearchTerm = "Den" }, module, GetReasonOrderBy.Name))).Id);
        Assert.True((await service.UpdateClaimsReasonName(reason.Id, "Rejected reason")).IsSuccess);
        Assert.True((await service.UpdateClaimsReasonStatus(reason.Id, ClaimsReasonStatusEnum.InActive)).IsSuccess);
        var readReason = (await service.GetClaimsReasonById(reason.Id)).Value;
        Assert.Equal(("Rejected reason", ClaimsReasonStatusEnum.InActive), (readReason.Reason, readReason.Status));
        // The name filter still lists the reason after it is switched off, and shows its InActive
        // status.
        Assert.Equal(ClaimsReasonStatusEnum.InActive, Assert.Single(Rows<ClaimsReasonResponse>(await service.GetClaimsReasonsByFilter(new() { FilterBy = ClaimsReasonsSearchOptions.Name, SearchTerm = "Rejected" }, module, GetReasonOrderBy.Name))).Status);
        Assert.True((await service.DeleteClaimsReason(reason.Id)).IsSuccess);
        // After the delete, only the other reason is left in the module's dropdown.
        Assert.Equal(["Appealed reason"], (await service.GetClaimReasonsDdl(module)).Value.Select(r => r.Reason));
        // A user whose role has no Reason permission in the module is shown none of its reasons.
        Assert.Equal(ResultStatus.NotFound, (await AsClerk(claims, module, s => s.GetClaimsReasonsByFilter(new(), module, GetReasonOrderBy.Name))).Status);
    }

    [Fact]
    public async Task Resolutive_steps_and_transferred_departments_are_added_read_filtered_updated_and_deleted_and_fill_the_dropdowns()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var service = Get<IClaimService>(scope);
        var module = await Module(scope, claims, "Insurance AR D1");
        foreach (var step in new[] { "Send records", "Call payer" })
            Assert.True((await service.AddResolutiveStep(new() { ResolutiveStep = step, AppModuleId = module })).IsSuccess);

        var steps = Rows<ResolutiveStepResponse>(await service.GetResolutiveStepsByFilter(new() { FilterBy = ResolutiveStepSearchOptions.Date, SearchTerm = Today }, module, GetResolutiveStepOrderBy.Step, false));
        // Sorted by step name, "Call payer" comes first, so steps[0] is Call payer and steps[1] is
        // Send records in the rename and delete below.
        Assert.Equal(["Call payer", "Send records"], steps.Select(s => s.Step));
        Assert.Equal(["Send records"], Rows<ResolutiveStepResponse>(await service.GetResolutiveStepsByFilter(new() { FilterBy = ResolutiveStepSearchOptions.Step, SearchTerm = "Send" }, module, GetResolutiveStepOrderBy.Step, false)).Select(s => s.Step));
        Assert.True((await service.UpdateResolutiveStep(new() { Id = steps[0].Id, ResolutiveStep = "Call the payer" })).IsSuccess);
        Assert.Equal("Call the payer", (await service.GetResolutiveStepById(steps[0].Id)).Value.Step);
        Assert.True((await service.DeleteResolutiveStep(steps[1].Id)).IsSuccess);
        Assert.Equal(["Call the payer"], (await service.GetResolutiveStepsDdl(module)).Value.Select(s => s.ResolutiveStep));

        // Departments are added without a module.
        Assert.True((await service.AddTransferredDepartment(new() { Department = "Records" })).IsSuccess);
        var department = Assert.Single(Rows<TransferredDepartmentResponse>(await service.GetTransferredDepartmentsByFilter(new() { FilterBy = TransferredDepartmentSearchOptions.Department, SearchTerm = "Rec" })));
        Assert.Equal(department.Id, Assert.Single(Rows<TransferredDepartmentResponse>(await service.GetTransferredDepartmentsByFilter(new() { FilterBy = TransferredDepartmentSearchOptions.Date, SearchTerm = Today }))).Id);
        Assert.True((await service.UpdateTransferredDepartment(new() { Id = department.Id, Department = "Medical Records" })).IsSuccess);
        Assert.Equal("Medical Records", Assert.Single(Rows<TransferredDepartmentResponse>(await service.GetTransferredDepartmentsByFilter(new()))).Department);
        Assert.True((await service.DeleteDepartment(department.Id)).IsSuccess);
        // Once the only department is deleted, the filtered listing gives NotFound.
        Assert.Equal(ResultStatus.NotFound, (await service.GetTransferredDepartmentsByFilter(new())).Status);
        // The claim's department dropdown offers the tenant's other main modules.
        Assert.Contains("Insurance AR D2", (await service.GetTransferredDepartmentsDdl(module)).Value.Select(d => d.Department));
        // A user who may see only their own departments is shown none of the admin's.
        Assert.True((await service.AddTransferredDepartment(new() { Department = "Billing" })).IsSuccess);
        Assert.Equal(ResultStatus.NotFound, (await AsClerk(claims, module, s => s.GetTransferredDepartmentsByFilter(new()), "Transferred Department")).Status);
    }

    [Fact]
    public async Task A_segregation_rule_with_its_conditions_is_added_listed_read_updated_and_deleted()
    {
        var t = await ClaimTests.MakeTenant(program);
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);
        Assert.True((await service.AddFieldNames(new() { FieldName = "Practice Name", ModuleId = t.Module })).IsSuccess);
        // The field's id is looked up by name among the module's fields. Its two values are then
        // looked up the same way.
        var practice = (await service.GetFieldNamesList(t.Module)).Value.Single(f => f.FieldName == "Practice Name").Id;
        foreach (var clinic in new[] { "Clinic A", "Clinic B" })
            Assert.True((await service.AddFieldValue(new() { FieldId = practice, FieldValue = clinic, ModuleId = t.Module })).IsSuccess);
        var (clinicA, clinicB) = ((await service.GetFieldValues(practice, t.Module)).Value.Single(v => v.FieldValue == "Clinic A").Id, (await service.GetFieldValues(practice, t.Module)).Value.Single(v => v.FieldValue == "Clinic B").Id);

        // The rule has one condition, "Practice Name == Clinic A", tied to the tenant's payer
        // type.
        var added = await service.AddClaimConfigurationRule(new() { Rule = "Clinic A", AppModuleId = t.Module, PayerTypeId = t.PayerType,
            ClaimConfigurationRuleDetail = [new() { ClaimConfigurationRuleFieldId = practice, ClaimConfigurationRuleFieldValueId = clinicA, Operation = "==", LogicalOperator = "", DisplayOrder = 1 }] });
        Assert.Equal("Rule added successfully!", added.Value);
        // The payer-type filter matches a part of the name, "Comm". The row carries the
        // condition's field and value by name.
        var rule = Assert.Single(Rows<ClaimConfigurationRuleDto>(await service.GetClaimConfigurationRules(new() { FilterBy = ClaimsRulesSearchOptions.PayerType, SearchTerm = "Comm" }, t.Module, SegregationRulesOrderBy.Rule)));
        Assert.Equal(("Clinic A", "Practice Name", "Clinic A"), (rule.Rule, rule.ClaimConfigurationRuleDetail.Single().FieldName, rule.ClaimConfigurationRuleDetail.Single().FieldValue));
        // The date filter takes a comma-separated MM/dd/yyyy range, here from yesterday to
        // tomorrow.
        var range = $"{DateTime.UtcNow.AddDays(-1):MM/dd/yyyy},{DateTime.UtcNow.AddDays(1):MM/dd/yyyy}";
        Assert.Equal(rule.Id, Assert.Single(Rows<ClaimConfigurationRuleDto>(await service.GetClaimConfigurationRules(new() { FilterBy = ClaimsRulesSearchOptions.Date, SearchTerm = range }, t.Module, SegregationRulesOrderBy.Rule))).Id);
        // The rule is still named "Clinic A" at this point, so a rule filter for "Clinic B" finds
        // nothing.
        Assert.Equal(ResultStatus.NotFound, (await service.GetClaimConfigurationRules(new() { FilterBy = ClaimsRulesSearchOptions.Rules, SearchTerm = "Clinic B" }, t.Module, SegregationRulesOrderBy.Rule)).Status);

        var detail = rule.ClaimConfigurationRuleDetail.Single();
        // The update keeps the condition's Id, so that condition is changed in place, and its
        // value becomes Clinic B. The returned number must be above zero.
        Assert.True((await service.UpdateClaimConfigurationRule(new() { Id = rule.Id, Rule = "Clinic B",
            ClaimConfigurationRuleDetail = [new() { Id = detail.Id, ClaimConfigurationRuleId = rule.Id, ClaimConfigurationRuleFieldId = practice, ClaimConfigurationRuleFieldValueId = clinicB, Operation = "==", DisplayOrder = 1 }] })).Value > 0);
        var updated = Assert.Single((await service.GetClaimConfigurationRuleById(rule.Id, t.Module)).Value);
        // The rule read back by id shows the new name, the new value, and the admin as the one who
        // updated it.
        Assert.Equal(("Clinic B", "Clinic B", t.Admin), (updated.Rule, updated.ClaimConfigurationRuleDetail.Single().FieldValue, updated.UpdateById!.Value));

        Assert.True((await service.DeleteClaimConfigurationRule(rule.Id)).IsSuccess);
        Assert.Equal(ResultStatus.NotFound, (await service.GetClaimConfigurationRules(new(), t.Module, SegregationRulesOrderBy.NoSort)).Status);
    }

    [Fact]
    public async Task Rule_fields_and_their_values_are_added_renamed_switched_deleted_and_looked_up_by_field_name()
    {
        var t = await ClaimTests.MakeTenant(program);
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);
        var db = Get<DatabaseContext>(scope);
        Assert.True((await service.AddFieldNames(new() { FieldName = "Practice", ModuleId = t.Module })).IsSuccess);
        var field = (await service.GetFieldNamesListByModuleId(t.Module)).Value.Single(f => f.FieldName == "Practice").Id;
        // The field is renamed right after it is added. The lookup by name below uses the new
        // name.
        Assert.True((await service.UpdateFieldNames(new() { Id = field, FieldName = "Practice Name", ModuleId = t.Module })).IsSuccess);
        Assert.True((await service.AddFieldValue(new() { FieldId = field, FieldValue = "Clinic A", ModuleId = t.Module })).IsSuccess);
        // A value that differs only in letter case from an existing one is refused as Conflict.
        Assert.Equal(ResultStatus.Conflict, (await service.AddFieldValue(new() { FieldId = field, FieldValue = "clinic a", ModuleId = t.Module })).Status);
        // The lookup by field name ignores case: "practice name" finds the "Practice Name" field.
        var value = Assert.Single((await service.GetFieldValuesByFieldNameByModuleId("practice name", t.Module)).Value).Id;
        Assert.True((await service.UpdateFieldValue(value, field, "Clinic B")).IsSuccess);
        Assert.True((await service.UpdateClaimConfigFieldValueStatus(value, false)).IsSuccess);
        var stored = await db.ClaimConfigurationRuleFieldValues.SingleAsync(v => v.Id == value);
        // The stored row is read directly, which shows the new text and the switch to inactive.
        Assert.Equal(("Clinic B", false), (stored.FieldValue, stored.IsActive!.Value));
        // The lookup without a module still returns the value after it is switched off.
        Assert.Equal("Clinic B", Assert.Single((await service.GetFieldValuesByFieldName("Practice Name")).Value).FieldValue);

        // A payer type value gets a sub-module of the module's Workflows, and is listed for all modules.
        Assert.Equal("Payer type added successfully.", (await service.AddFieldValue(new() { FieldValue = "Workers Comp", ModuleId = t.Module, IsAddingPayerTypeValue = true })).Message);
        var workersComp = await db.ClaimConfigurationRuleFieldValues.SingleAsync(v => v.ModuleId == t.Module && v.FieldValue == "Workers Comp");
        // The sub-module is found by the value's id. Its parent is "Workflows", and that parent
        // sits directly under the module.
        var subModule = await db.AppModules.Include(m => m.ParentModule).SingleAsync(m => m.PayerTypeId == workersComp.Id);
        Assert.Equal(("Workers Comp", "Workflows", t.Module), (subModule.Title, subModule.ParentModule!.Title, subModule.ParentModule.ParentId!.Value));
        // The admin role of the sub-module's tenant is given view permission on the new
        // sub-module.
        Assert.True(await db.Permissions.AnyAsync(p => p.AppModuleId == subModule.Id && p.Role.Name == "Admin" && p.Role.TenantId == subModule.TenantId && p.IsView));
        var all = Assert.Single((await service.GetFieldValuesByFieldNameForAllModules("Payer Type")).Value);
        // Only this module has payer types: "Commercial", made with the tenant, and the new
        // "Workers Comp".
        Assert.Equal((t.Module, "Commercial,Workers Comp"), (all.ModuleId, string.Join(",", all.FieldValues.Select(v => v.FieldValue).Order())));

        Assert.True((await service.DeleteFieldValue(value)).IsSuccess);
        Assert.True((await service.DeleteFieldNames(field)).IsSuccess);
        // Deleting the field removes it from the module's field list.
        Assert.DoesNotContain((await service.GetFieldNamesList(t.Module)).Value, f => f.Id == field);
    }

    [Fact]
    public async Task Payer_types_are_added_listed_filtered_renamed_assigned_to_claims_and_deleted_in_the_store_the_claims_use()
    {
        // This tenant's module holds two claims, patients Ann and Bob, which the exports test also
        // relies on.
        var t = await ClaimTests.MakeTenant(program, "0", "0");
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);
        // Each new payer type's sub-module gets the admin's permissions once, and nothing fails on the way.
        var log = new RepositoryLog();
        // The provider is added to the logger factory resolved from this scope. Everything the
        // repository logs from here on is captured.
        Get<ILoggerFactory>(scope).AddProvider(log);
        foreach (var type in new[] { "Auto", "Medicaid" })
            Assert.True((await service.AddPayerType(new() { Type = type, ModuleId = t.Module })).IsSuccess);
        var db = Get<DatabaseContext>(scope);
        // The list has one count per payer-type sub-module under the module's children. Two
        // entries of 1 mean that each of the two added types has exactly one permission row.
        Assert.Equal([1, 1], await db.AppModules.Where(m => m.ParentModule!.ParentId == t.Module && m.PayerTypeId != null).Select(m => db.Permissions.Count(p => p.AppModuleId == m.Id)).ToListAsync());
        Assert.Empty(log.Messages);
        var auto = (await service.GetPayerTypes(t.Module)).Value.Single(p => p.Value == "Auto").Id;
        // The BySubject filter matches a part of the name, "Au".
        Assert.Equal(auto, Assert.Single(Rows<PayerTypeResponse>(await service.GetFilteredPayerTypes(new() { FilterBy = PayerTypeSearchOptions.BySubject, SearchTerm = "Au" }, t.Module, PayerTypeOrderBy.PayerType))).Id);
        Assert.True((await service.UpdatePayerType(new() { Id = auto, Type = "Auto Insurance" })).IsSuccess);
        Assert.Equal(["Auto Insurance", "Commercial", "Medicaid"], (await service.GetPayerTypes(t.Module)).Value.Select(p => p.Value).Order());

        Assert.True((await service.AssignPayerTypesToClaims(new() { ClaimIds = t.Rows.Select(c => c.Id).ToList(), PayerTypeId = auto, AppModuleId = t.Module })).IsSuccess);
        // Assigning updates both the payer type text and the payer type id of every claim in the
        // module.
        Assert.All(await db.Claims.Where(c => c.AppModuleId == t.Module).ToListAsync(), c => Assert.Equal(("Auto Insurance", auto), (c.PayerType, c.PayerTypeId!.Value)));
        Assert.True((await service.DeletePayerType(auto)).IsSuccess);
        Assert.Equal(["Commercial", "Medicaid"], (await service.GetPayerTypes(t.Module)).Value.Select(p => p.Value).Order());
        // Without a role named Admin its permissions on the new sub-module can't be saved, and adding the payer type says so.
        var adminRole = await db.Users.Where(u => u.Id == t.Admin).Select(u => u.RoleId).SingleAsync();
        // ExecuteUpdateAsync renames the role in the database directly, without loading it into
        // the context.
        await db.Roles.Where(r => r.Id == adminRole).ExecuteUpdateAsync(r => r.SetProperty(x => x.Name, "Owners"));
        Assert.False((await service.AddPayerType(new() { Type = "Tricare", ModuleId = t.Module })).IsSuccess);
    }

    /// <summary>What ClaimRepository logs once this is added to the program's logger factory.</summary>
    private sealed class RepositoryLog : ILoggerProvider, ILogger
    {
        /// <summary>
        /// A concurrent queue lets messages be added from any thread the logging runs on.
        /// </summary>
        public readonly ConcurrentQueue<string> Messages = new();
        /// <summary>
        /// Only categories ending in ".ClaimRepository" are captured. Every other logger is given
        /// the no-op NullLogger.
        /// </summary>
        public ILogger CreateLogger(string category) => category.EndsWith(".ClaimRepository") ? this : NullLogger.Instance;
        /// <summary>
        /// The message text comes from the formatter the caller supplies. The level and event id
        /// are not kept.
        /// </summary>
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? exception, Func<TState, Exception?, string> format) => Messages.Enqueue(format(state, exception));
        public bool IsEnabled(LogLevel level) => true;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// The provider holds nothing that needs disposing.
        /// </summary>
        public void Dispose() { }
    }

    [Fact]
    public async Task Claims_export_as_csv_and_xlsx_and_mer_snapshots_as_xlsx()
    {
        var t = await ClaimTests.MakeTenant(program, "0", "0");
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);
        var ids = t.Rows.Select(c => c.Id).ToList();

        // The CSV is split into lines with empty ones dropped. The header plus the two claims
        // gives 3 lines.
        var csv = System.Text.Encoding.UTF8.GetString((await service.ExportClaims(new() { ClaimIdList = ids, format = "CSV" })).Value).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, csv.Length);
        // The PatientName column is located through the header line, so the check does not depend
        // on column order.
        Assert.Equal(["Ann", "Bob"], csv.Skip(1).Select(l => l.Split(',')[Array.IndexOf(csv[0].Split(','), "PatientName")]).Order());

        using (var xlsx = new ExcelPackage(new MemoryStream((await service.ExportClaims(new() { ClaimIdList = ids, format = "xlsx" })).Value)))
            Assert.Equal(["Ann", "Bob"], Column(xlsx, "PatientName"));
        // The MER export takes snapshots rather than claim ids, and they are built here from the
        // two rows.
        var snapshots = t.Rows.Select(c => new ClaimSnapshotForMER { ClaimID = c.ClaimID, PatientName = c.PatientName, PracticeName = c.PracticeName }).ToList();
        using (var mer = new ExcelPackage(new MemoryStream((await service.ExportClaimsFromMER(snapshots)).Value)))
            Assert.Equal(["Ann", "Bob"], Column(mer, "PatientName"));
        // The format is given as "CSV", "xlsx" and "csv" across these calls. An id that matches no
        // claim gives NotFound.
        Assert.Equal(ResultStatus.NotFound, (await service.ExportClaims(new() { ClaimIdList = [Guid.NewGuid()], format = "csv" })).Status);
    }

    /// <summary>The values under this header of the first sheet.</summary>
    private static IEnumerable<string> Column(ExcelPackage package, string header)
    {
        var sheet = package.Workbook.Worksheets.First();
        // The header is searched for in row 1 across the sheet's used columns. Single throws if
        // the header is missing or appears twice.
        var column = Enumerable.Range(1, sheet.Dimension.End.Column).Single(c => sheet.Cells[1, c].Text == header);
        // The data runs from row 2 to the last used row, which is End.Row − 1 rows: a sheet with 3
        // used rows gives rows 2 and 3. The values are sorted so callers can compare them with a
        // sorted list.
        return Enumerable.Range(2, sheet.Dimension.End.Row - 1).Select(r => sheet.Cells[r, column].Text).Order();
    }
}
