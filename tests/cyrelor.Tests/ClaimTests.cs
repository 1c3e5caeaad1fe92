/*
 * Exercises the claim service, the claim document service and the transfer, approval and
 * assignment flow against the running program. Most tests work in a fresh tenant built by
 * MakeTenant. MakeTenant adds a Payer Type field with a Commercial value to the tenant's Insurance
 * AR D1 module, then stores one claim per given type code, deriving each claim's numbers from its
 * index. Each test opens a scope from the tenant's sign-in claims and calls the services. It
 * checks results through the services and by querying DatabaseContext directly, clearing the
 * change tracker before reading back rows the services changed.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Claim;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Application.Interfaces.Admin;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UserAggregate.ValueObjects;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.ValueObjects;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Enums.User;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using static cyrelor.Shared.Enums.OrderByEnums;
using Claim = cyrelor.Domain.Entities.ClaimAggregate.Claim;
using SecurityClaim = System.Security.Claims.Claim;

namespace cyrelor.Tests;

/// <summary>ClaimService's jobs for a registered tenant's admin, on claims added through the program.</summary>
[Collection("program")]
public class ClaimTests(ProgramFixture program)
{
    /// <summary>A registered tenant's admin, its "Insurance AR D1" module with a Commercial payer type, and its claims.</summary>
    internal sealed record Tenant(SecurityClaim[] Claims, Guid Admin, Guid Module, Guid PayerType, List<Claim> Rows);

    /// <summary>
    /// GetRequiredService throws if the service is not registered in the scope.
    /// </summary>
    private static T Get<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>Patients Ann, Bob, Cid ... with balances 100, 200, 300 ... and the given claim type codes.</summary>
    private Task<Tenant> NewTenant(params string[] claimTypes) => MakeTenant(program, claimTypes);

    /// <summary>
    /// Static and internal so other test classes can build the same tenant. The field must exist
    /// before its value, and both ids are read back so the claims can point at them. Claim i gets
    /// ClaimID 100+i, ChargeID CH-i, balance 100(i+1), payment 10(i+1) and a service date i days
    /// back. For example, the third claim has ClaimID 102, balance 300 and payment 30. There are
    /// only six patient names, so a seventh type code throws IndexOutOfRangeException.
    /// </summary>
    internal static async Task<Tenant> MakeTenant(ProgramFixture program, params string[] claimTypes)
    {
        var (claims, _) = await SignIn.NewTenant(program);
        // The admin's user id and the tenant id come from the sign-in claims; First throws if
        // either claim is absent.
        var admin = Guid.Parse(claims.First(c => c.Type == ClaimTypes.NameIdentifier).Value);
        var tenant = Guid.Parse(claims.First(c => c.Type == "TenantId").Value);
        await using var scope = program.Scope(claims);
        var db = Get<DatabaseContext>(scope);
        var service = Get<IClaimService>(scope);
        // SingleAsync requires exactly one main module titled Insurance AR D1 in this tenant.
        var module = await db.AppModules.Where(m => m.TenantId == tenant && m.IsMainModule && m.Title == "Insurance AR D1").Select(m => m.Id).SingleAsync();
        Assert.True((await service.AddFieldNames(new() { FieldName = "Payer Type", ModuleId = module })).IsSuccess);
        var field = await db.ClaimConfigurationRuleFields.Where(f => f.TenantId == tenant && f.FieldName == "Payer Type").Select(f => f.Id).SingleAsync();
        Assert.True((await service.AddFieldValue(new() { FieldId = field, FieldValue = "Commercial", ModuleId = module })).IsSuccess);
        // A single value is expected because the field was just created with one.
        var payerType = await db.ClaimConfigurationRuleFieldValues.Where(v => v.FieldId == field).Select(v => v.Id).SingleAsync();
        var rows = new List<Claim>();
        foreach (var (type, i) in claimTypes.Select((t, i) => (t, i)))
        {
            // Starts from a claim whose string columns are all empty, so only the columns set
            // below carry data.
            var claim = NewClaim();
            (claim.ClaimID, claim.ChargeID, claim.PatientName, claim.PracticeName, claim.PracticeDivision, claim.ClaimType) = (100 + i, $"CH-{i}", new[] { "Ann", "Bob", "Cid", "Dee", "Eve", "Fay" }[i], "Northside Clinic", "d1", type);
            (claim.PayerType, claim.PayerTypeId, claim.AppModuleId, claim.CreatedBy) = ("Commercial", payerType, module, admin);
            (claim.InsuranceBalance, claim.TotalPayment, claim.CreatedDate, claim.DateOfService) = (100 * (i + 1), 10 * (i + 1), DateTime.UtcNow.Date, DateTime.UtcNow.Date.AddDays(-i));
            // Rows keeps these same instances, and the tests read their Id after the add.
            await Get<IClaimRepository>(scope).AddClaimAsync(claim);
            rows.Add(claim);
        }
        return new Tenant(claims, admin, module, payerType, rows);
    }

    /// <summary>A claim whose text columns are all empty.</summary>
    private static Claim NewClaim()
    {
        var claim = new Claim();
        // Only writable string properties are set; other properties keep their defaults.
        foreach (var p in typeof(Claim).GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite))
            p.SetValue(claim, "");
        return claim;
    }

    [Fact]
    public async Task The_all_claims_inbox_searches_sorts_and_pages_and_the_dashboard_lists_the_days_claims()
    {
        // Three commercial claims: ClaimIDs 100 to 102, payments 10, 20, 30, all created today.
        var t = await NewTenant("0", "0", "0");
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);

        // Page size 2, sorted by patient name ascending (false). Three claims at two per page give
        // two pages, the first holding the first two patients.
        var page = await service.GetAllClaimsByFilter(new() { PageSize = 2 }, t.Module, null, false, ClaimsOrderBy.PatientName, false);
        Assert.True(page.IsSuccess, page.Message);
        var inbox = (AllClaimsResponse)page.Value.Data;
        Assert.Equal((3, 2, "Ann,Bob"), (page.Value.TotalCount, page.Value.TotalPages, string.Join(",", inbox.Claims!.Select(c => c.PatientName))));
        // The KPIs and the outstanding AR (the payments 10, 20 and 30) total all of the claims, not only those of the page.
        Assert.Equal((3, 60m), (inbox.TotalClaimsKPI, inbox.OutstandingARAmount));
        // The commercial tab totals all of its claims, not only those of the page.
        Assert.Equal(3, ((CommercialClaimsResponse)(await service.GetCommercialClaimsByFilter(CommercialStatusEnum.All, new() { PageSize = 2 })).Value.Data).TotalClaims);
        // A partial name ("Ci") matches only the third patient.
        var found = (AllClaimsResponse)(await service.GetAllClaimsByFilter(new() { FilterBy = AllClaimsSearchOptions.Patient_Name, SearchTerm = "Ci" }, t.Module, null, false)).Value.Data;
        Assert.Equal("Cid", Assert.Single(found.Claims!).PatientName);

        // The dashboard takes its from and to days as yyyy-MM-dd strings, and every claim was
        // created on today's UTC date.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Sorted by insurance balance with true, and the page reads 300 then 200, so true is
        // descending. Outstanding AR still totals all three payments, 60.
        var dashboard = await service.GetDashboardAllClaimsByFilter(new() { PageSize = 2 }, today, today, null, t.Module, ClaimsOrderBy.InsuranceBalance, true);
        Assert.True(dashboard.IsSuccess, dashboard.Message);
        var all = (AllClaimsResponse)dashboard.Value.Data;
        Assert.Equal(("300,200", 60m), (string.Join(",", all.Claims!.Select(c => c.InsuranceBalance.ToString("0"))), all.OutstandingARAmount));
        // ExecuteUpdateAsync writes straight to the database. Only the second claim (ClaimID 101)
        // gets aging bucket 30.
        await Get<DatabaseContext>(scope).Claims.Where(c => c.Id == t.Rows[1].Id).ExecuteUpdateAsync(c => c.SetProperty(x => x.AgingBucket, 30m));
        // Filtering on aging bucket "30" with no sort returns only that claim.
        var aged = await service.GetDashboardAllClaimsByFilter(new() { FilterBy = AllClaimsSearchOptions.AgingBucket, SearchTerm = "30" }, today, today, null, t.Module, ClaimsOrderBy.None, true);
        Assert.Equal(101, Assert.Single(((AllClaimsResponse)aged.Value.Data).Claims!).ClaimID);
    }

    [Fact]
    public async Task The_arbitration_modules_dashboard_pages_only_the_claims_of_the_chosen_source()
    {
        // The seeded tenant's "MVA Arbitration & Litigation" module splits its claims by whether it imported them.
        var arbitration = Guid.Parse("C8B24B21-4116-48D7-AFA6-9E9E086A78B7");
        // The arbitration module is in the seeded tenant, so this test signs in as that tenant's
        // admin instead of making a tenant.
        await using var scope = program.Scope(await SignIn.As(program, "admin@yopmail.com", "Admin@12345"));
        var db = Get<DatabaseContext>(scope);
        // The seeded tenant may already hold other claims. Every patient name carries a random
        // 8-character tag, which is also the search term, to confine the results to these four
        // claims.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Names starting with a (ClaimID 1 and 2) become imported; n1 and n2 (ClaimID 3 and 4) do
        // not.
        foreach (var (name, id) in new[] { ("a1", 1), ("a2", 2), ("n1", 3), ("n2", 4) })
        {
            var claim = NewClaim();
            (claim.PatientName, claim.ClaimID, claim.PracticeDivision, claim.AppModuleId) = ($"{tag}-{name}", id, "d1", arbitration);
            await Get<IClaimRepository>(scope).AddClaimAsync(claim);
            // The ImportedClaim rows are added to the context here and written by the
            // SaveChangesAsync after the loop.
            if (name[0] == 'a')
                db.ImportedClaims.Add(new ImportedClaim { ImportedClaimId = claim.Id, AppModuleId = arbitration });
        }
        await db.SaveChangesAsync();

        // A page of two, sorted by patient: the imported claims come first but belong to the other source.
        foreach (var (source, expected) in new[] { ((ArbitrationClaimsEnum?)null, "3,4"), (ArbitrationClaimsEnum.Arbitration, "1,2") })
        {
            // With no source the page holds 3 and 4; with Arbitration it holds 1 and 2. TotalCount
            // is 2 both times, so the source filter runs before paging. Sorted first, a1 and a2
            // would otherwise fill the first page. The from and to days are passed as null!.
            var page = await Get<IClaimService>(scope).GetDashboardAllClaimsByFilter(new() { PageSize = 2, FilterBy = AllClaimsSearchOptions.PatientName, SearchTerm = tag },
                null!, null!, source, arbitration, ClaimsOrderBy.PatientName, false);
            Assert.True(page.IsSuccess, page.Message);
            Assert.Equal((2, expected), (page.Value.TotalCount, string.Join(",", ((AllClaimsResponse)page.Value.Data).Claims!.Select(c => c.ClaimID))));
        }
    }

    [Fact]
    public async Task Each_category_tab_lists_its_claim_type_by_status_and_by_filter()
    {
        // Claim type codes as the tab getters read them: commercial 0, MVA 4, WC 5, arbitration 3,
        // NSA and client intervention 1, litigation 2.
        var t = await NewTenant("0", "4", "5", "3", "1", "2");
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);
        // Accepts either result shape: a plain list of claims, or a page whose Data has Claims.
        // Returns the sorted ClaimIDs joined by commas. On failure it returns the error message,
        // so a failed call shows up in the assertion text.
        static string Ids(dynamic result) => result.IsSuccess ? string.Join(",", ((IEnumerable<ClaimResponseBase>)(result.Value is IEnumerable<ClaimResponseBase> ? result.Value : result.Value.Data.Claims)).Select(c => c.ClaimID).Order()) : result.Message;

        // Each filtered tab returns only the claim of its own type code, each search term matching
        // that claim.
        Assert.Equal("100", Ids(await service.GetCommercialClaimsByFilter(CommercialStatusEnum.Assigned, new() { FilterBy = CommercialClaimsSearchOptions.Client, SearchTerm = "North" })));
        Assert.Equal("101", Ids(await service.GetMVAClaimsByFilter(MVAStatusEnum.Pending, new() { FilterBy = MVAClaimsSearchOptions.PracticeName, SearchTerm = "North" })));
        Assert.Equal("102", Ids(await service.GetWCClaimsByFilter(WCStatusEnum.Aging, new() { FilterBy = WCClaimsSearchOptions.PayerType, SearchTerm = "Comm" })));
        Assert.Equal("103", Ids(await service.GetArbitrationClaimsByFilter(ArbitrationStatusEnum.Disputed, new() { FilterBy = ArbitrationClaimsSearchOptions.PatientName, SearchTerm = "D" })));
        Assert.Equal("104", Ids(await service.GetNSAClaimsByFilter(NSAStatusEnum.Reviewed, new() { FilterBy = ClaimSearchOptions.PracticeName, SearchTerm = "Clinic" })));
        // Even with an empty request, only the litigation claim comes back.
        Assert.Equal("105", Ids(await service.GetLitigationClaimsByFilter(LitigationStatusEnum.Dashboard, new())));
        Assert.Equal("105", Ids(await service.GetLitigationClaims(0)));
        // The status getters and the client intervention and approval tabs take every claim of the tenant.
        const string all = "100,101,102,103,104,105";
        // The dynamic array lets results of different types share one loop and one Ids call.
        foreach (var result in new dynamic[]
        {
            await service.GetCommercialClaims(CommercialStatusEnum.Resolved), await service.GetMVAClaims(MVAStatusEnum.Completed), await service.GetWCClaims(WCStatusEnum.PENDING),
            await service.GetArbitrationClaims(ArbitrationStatusEnum.Pending), await service.GetNSAClaims(0), await service.GetClientInterventionClaims(0), await service.GetApprovalClaims(0),
            await service.GetClientInterventionClaimsByFilter(ClientInterventionStatusEnum.Requested, new()), await service.GetApprovalClaimsByFilter(ApprovalManagementStatusEnum.PendingApproval, new())
        })
            Assert.Equal(all, Ids(result));
    }

    /// <summary>
    /// Returns the page's patient names sorted and joined by commas, or the error message on
    /// failure; Data must be a DynamicClaimsResponse.
    /// </summary>
    private static string Names(dynamic result) => result.IsSuccess ? string.Join(",", ((DynamicClaimsResponse)result.Value.Data).Claims.Select(c => c.PatientName).Order()) : result.Message;

    [Fact]
    public async Task The_work_queue_of_a_payer_type_lists_each_tab_with_its_counts_and_a_claim_shows_its_detail()
    {
        // Three commercial claims; the first is assigned to the admin and the other two stay
        // unassigned.
        var t = await NewTenant("0", "0", "0");
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);
        Assert.True((await service.AssignClaimToUser(t.Rows[0].Id, t.Admin, t.Module)).IsSuccess);
        // Fixes module, payer type and patient-name ascending sort; a null request becomes an
        // empty one.
        Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> Tab(TabbedClaimSearchOptions tab, SearchPageRequest<ClaimSearchOptions>? request = null) =>
            service.GetFilteredDynamicClaims(t.Module, t.PayerType, tab, request ?? new(), null, ClaimsOrderBy.PatientName, false);

        Assert.Equal("Ann", Names(await Tab(TabbedClaimSearchOptions.AssignedClaims)));
        Assert.Equal("Bob,Cid", Names(await Tab(TabbedClaimSearchOptions.PendingAssignments)));
        // A lowercase term still finds the second patient.
        Assert.Equal("Bob", Names(await Tab(TabbedClaimSearchOptions.AllClaims, new() { FilterBy = ClaimSearchOptions.PatientName, SearchTerm = "bo" })));
        // An amount is one number or a range: total payments are 10, 20 and 30.
        Assert.Equal("Bob,Cid", Names(await Tab(TabbedClaimSearchOptions.AllClaims, new() { FilterBy = ClaimSearchOptions.TotalAmount, SearchTerm = "15,30" })));
        // A single number matches only that exact payment. With the range above, 30 was included,
        // so the upper bound of a range counts.
        Assert.Equal("Bob", Names(await Tab(TabbedClaimSearchOptions.AllClaims, new() { FilterBy = ClaimSearchOptions.TotalAmount, SearchTerm = "20" })));

        var queue = (DynamicClaimsResponse)(await Tab(TabbedClaimSearchOptions.AllClaims)).Value.Data;
        // Keeps only non-zero counts plus the Completed entries, so the expected string does not
        // change if the service reports more empty tabs.
        Assert.Equal("AllClaims=3 AssignedClaims=1 PendingAssignments=2 PendingClaims=3 CompletedClaims=0 TotalClaimsKPI=3 AssignedClaimsKPI=1 PendingClaimsKPI=3 CompletedClaimsKPI=0",
            string.Join(" ", queue.TabbedClaimCount!.Where(c => c.Count > 0 || c.Status.StartsWith("Completed")).Select(c => $"{c.Status}={c.Count}")));
        // Three claims, one assigned, three pending; the admin counts as a supervisor.
        Assert.Equal((3, 1, 3, true), (queue.TotalClaims, queue.AssignedClaims, queue.PendingClaims, queue.IsSupervisor));

        var detail = (await service.GetClaimDetail(t.Rows[0].Id)).Value;
        // The detail names the admin as assignee and allows reassignment.
        Assert.Equal(("CH-0", t.Admin, true, "Ann"), (detail.ChargeId, detail.AssignedUserOrTeam, detail.CanAssignToUserTeam, detail.PatientAndPayerInformation.Patient.PatientName));
        Assert.True((await service.GetClaimDetails(t.Rows[0].Id)).IsSuccess);
        // A claim never worked has an empty reason and no transfer department.
        Assert.Equal(("", null), ((await service.GetClaimStatusDetail(t.Rows[0].Id)).Value.ReasonInAr, (await service.GetClaimStatusDetail(t.Rows[0].Id)).Value.TransferredDepartmentId));

        // A clerk who sees member-level data of "All Claims" lists only the claims assigned to him; a user without a role gets an error, not an empty detail.
        var db = Get<DatabaseContext>(scope);
        // The tenant claim is reused to build scopes for users made directly in the database.
        var tenantClaim = t.Claims.Single(c => c.Type == "TenantId");
        var clerk = JobWorld.NewUser("Clerk", await db.Roles.SingleAsync(r => r.TenantId == Guid.Parse(tenantClaim.Value) && r.Name == "User"));
        var roleless = JobWorld.NewUser("Roleless", null!);
        // Gives the clerk's role member-level visibility on the All Claims child module of D1.
        db.AddRange(clerk, roleless, new Permission { Role = clerk.Role, AppModuleId = db.AppModules.Single(m => m.ParentId == t.Module && m.Title == "All Claims").Id, VisibilityLevel = PermissionVisibilityLevel.MemberLevelData });
        await db.SaveChangesAsync();
        Assert.True((await service.AssignClaimToUser(t.Rows[1].Id, clerk.Id, t.Module)).IsSuccess);
        // This scope is built from hand-made claims (tenant, user id, role name), not through
        // sign-in. The clerk holds only the second claim, so only that patient is listed.
        await using (var asClerk = program.Scope(tenantClaim, new(ClaimTypes.NameIdentifier, clerk.Id.ToString()), new("RoleName", "User")))
            Assert.Equal("Bob", Names(await Get<IClaimService>(asClerk).GetFilteredDynamicClaims(t.Module, t.PayerType, TabbedClaimSearchOptions.AllClaims, new(), null, ClaimsOrderBy.PatientName, false)));
        // This scope has no RoleName claim, and the detail call fails with InternalServerError.
        await using (var asRoleless = program.Scope(tenantClaim, new(ClaimTypes.NameIdentifier, roleless.Id.ToString())))
            Assert.Equal(ResultStatus.InternalServerError, (await Get<IClaimService>(asRoleless).GetClaimDetail(t.Rows[0].Id)).Status);
    }

    [Fact]
    public async Task A_claim_is_worked_into_another_department_approved_sent_back_and_another_declined()
    {
        var t = await NewTenant("0", "0");
        var (worked, declined) = (t.Rows[0], t.Rows[1]);
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);
        var db = Get<DatabaseContext>(scope);
        // One status, one reason and one resolutive step, so each dropdown below returns exactly
        // one item.
        Assert.True((await service.AddClaimsStatus(new() { StatusName = "Denied", AppModuleId = t.Module })).IsSuccess);
        Assert.True((await service.AddClaimsReason(new() { ReasonName = "Missing records", AppModuleId = t.Module })).IsSuccess);
        Assert.True((await service.AddResolutiveStep(new() { ResolutiveStep = "Send records", AppModuleId = t.Module })).IsSuccess);
        Assert.True((await service.AssignClaimToUser(worked.Id, t.Admin, t.Module)).IsSuccess);
        var status = Assert.Single((await service.GetClaimStatusDdl(t.Module)).Value);
        var reason = Assert.Single((await service.GetClaimReasonsDdl(t.Module)).Value);
        var step = Assert.Single((await service.GetResolutiveStepsDdl(t.Module)).Value);
        // D2 is picked out of the transfer dropdown by its department name.
        var d2 = (await service.GetTransferredDepartmentsDdl(t.Module)).Value.Single(d => d.Department == "Insurance AR D2").Id;

        // Completing the claim with a transfer target marks it for D2 but does not move it. The
        // status detail and the PendingApproval tab both show D2.
        var update = await service.UpdateClaimDetail(new() { Id = worked.Id, ClaimConfigurationStatusId = status.Id, ClaimConfigurationReasonId = reason.Id, ResolutiveStepId = step.Id,
            TransferredDepartmentId = d2, FollowUpAlertDays = 5, Note = "Payer wants records", Remarks = "Records team", IsCompleted = true });
        Assert.True(update.IsSuccess, update.Message);
        var detail = (await service.GetClaimStatusDetail(worked.Id)).Value;
        Assert.Equal(("Missing records", "Send records", "Insurance AR D2"), (detail.ReasonInAr, detail.ResolutiveStep, detail.TransferredDepartment));
        var pending = await service.GetFilteredDynamicClaims(t.Module, t.PayerType, TabbedClaimSearchOptions.PendingApproval, new(), null, ClaimsOrderBy.None);
        Assert.Equal(("Ann", "Denied", "Insurance AR D2"), (Names(pending), ((DynamicClaimsResponse)pending.Value.Data).Claims[0].ClaimStatus, ((DynamicClaimsResponse)pending.Value.Data).Claims[0].TransferredDepartment));

        // Approval needs the payer type in the department too.
        Assert.Equal(ResultStatus.NotFound, (await service.ApprovePendingClaims(new() { ClaimsIdList = [worked.Id], ModuleId = t.Module })).Status);
        // The only rule field of D1 is the Payer Type made by MakeTenant; adding Commercial to it
        // under D2 lets the approval succeed.
        var field = await db.ClaimConfigurationRuleFields.Where(f => f.ModuleId == t.Module).Select(f => f.Id).SingleAsync();
        Assert.True((await service.AddFieldValue(new() { FieldId = field, FieldValue = "Commercial", ModuleId = d2 })).IsSuccess);
        Assert.True((await service.ApprovePendingClaims(new() { ClaimsIdList = [worked.Id], ModuleId = t.Module })).IsSuccess);
        // Clearing the tracker makes the reads below come from the database rather than entities
        // this context already tracks.
        db.ChangeTracker.Clear();
        // After approval the claim sits in D2 and its assignment status is Completed.
        Assert.Equal((d2, "Completed"), (await db.Claims.Where(c => c.Id == worked.Id).Select(c => c.AppModuleId!.Value).SingleAsync(), (await db.ClaimAssignments.SingleAsync(a => a.ClaimId == worked.Id)).Status));

        // Sending back returns the claim to D1 and lists it under ReAssignedClaims.
        Assert.True((await service.SendBackClaim(new() { ClaimId = worked.Id, Note = "Not for us" })).IsSuccess);
        Assert.Equal("Ann", Names(await service.GetFilteredDynamicClaims(t.Module, t.PayerType, TabbedClaimSearchOptions.ReAssignedClaims, new(), null, ClaimsOrderBy.None)));
        db.ChangeTracker.Clear();
        var back = await db.Claims.Include(c => c.Notes).Include(c => c.Remarks).Include(c => c.UserCompletedClaim).SingleAsync(c => c.Id == worked.Id);
        // After the send-back the module is D1 again and the transfer target is cleared. The
        // follow-up days, remarks and completed flag from the earlier work remain.
        Assert.Equal((t.Module, null, 5, "Records team", true), (back.AppModuleId!.Value, back.TransferredDepartmentId, back.FollowUPAlertDays, back.Remarks.Single().Remarks, back.UserCompletedClaim.IsCompleted));
        // Three notes: the work note, the send-back note, and a system note recording the marked
        // transfer.
        Assert.Equal(3, back.Notes.Count(n => n.NoteDetail is "Payer wants records" or "Not for us" || n.NoteDetail.StartsWith("System Note: Claim marked for transfer from Insurance AR D1 to Insurance AR D2")));
        // Ordered by CreatedAt: the approval's history row has IsSentBack false, the send-back's
        // row true.
        Assert.Equal("False,True", string.Join(",", db.ClaimTransferHistory.Where(h => h.ClaimId == worked.Id).OrderBy(h => h.CreatedAt).Select(h => h.IsSentBack)));

        // The second claim is only marked for D2 with remarks, then declined below.
        Assert.True((await service.UpdateClaimDetail(new() { Id = declined.Id, TransferredDepartmentId = d2, Remarks = "To D2" })).IsSuccess);
        var decline = new DeclineClaimsRequest { ClaimsIdList = [declined.Id], ModuleId = t.Module, Note = "Stays here" };
        // IsValid is read after ValidateAsync and must be true before the decline call.
        await decline.ValidateAsync();
        Assert.True(decline.IsValid);
        Assert.True((await service.DeclinePendingClaims(decline)).IsSuccess);
        db.ChangeTracker.Clear();
        // Declining clears the transfer target.
        Assert.Null((await db.Claims.SingleAsync(c => c.Id == declined.Id)).TransferredDepartmentId);
    }

    [Fact]
    public async Task A_claim_worked_in_its_own_department_keeps_what_was_entered_and_shows_it_in_its_details()
    {
        var t = await NewTenant("0");
        var claim = t.Rows[0];
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);
        var db = Get<DatabaseContext>(scope);
        Assert.True((await service.AddClaimsStatus(new() { StatusName = "Denied", AppModuleId = t.Module })).IsSuccess);
        Assert.True((await service.AddClaimsReason(new() { ReasonName = "Missing records", AppModuleId = t.Module })).IsSuccess);
        Assert.True((await service.AddResolutiveStep(new() { ResolutiveStep = "Send records", AppModuleId = t.Module })).IsSuccess);
        // The module's approval rule names a supervisor role that no one holds yet: no one is handed the completed claim.
        var adminRole = await db.Users.Where(u => u.Id == t.Admin).Select(u => u.RoleId!.Value).SingleAsync();
        // The supervisor role is created through the navigation property and saved with the
        // approval rule.
        db.ApprovalManagements.Add(new() { RoleId = adminRole, SupervisorRole = new() { Name = "Supervisors" }, AppModuleId = t.Module, CreatedById = t.Admin });
        await db.SaveChangesAsync();

        // This same request is sent twice: once before the supervisor role has a user, and once
        // after.
        var work = new UpdateClaimDetailRequest { Id = claim.Id, ClaimConfigurationStatusId = Assert.Single((await service.GetClaimStatusDdl(t.Module)).Value).Id,
            ClaimConfigurationReasonId = Assert.Single((await service.GetClaimReasonsDdl(t.Module)).Value).Id, ResolutiveStepId = Assert.Single((await service.GetResolutiveStepsDdl(t.Module)).Value).Id,
            FollowUpAlertDays = 5, Note = "Payer wants records", IsCompleted = true };
        var update = await service.UpdateClaimDetail(work);
        Assert.True(update.IsSuccess, update.Message);
        db.ChangeTracker.Clear();
        var saved = await db.Claims.Include(c => c.UserCompletedClaim).SingleAsync(c => c.Id == claim.Id);
        // Worked without a transfer: the claim stays in D1 with no transfer target, and no
        // transfer history row is written.
        Assert.Equal((t.Module, null, 5, true, false), (saved.AppModuleId!.Value, saved.TransferredDepartmentId, saved.FollowUPAlertDays, saved.UserCompletedClaim.IsCompleted, db.ClaimTransferHistory.Any(h => h.ClaimId == claim.Id)));

        var details = (await service.GetClaimDetails(claim.Id)).Value;
        // With no transfer the department comes back as an empty string; the one note is the work
        // note.
        Assert.Equal(("Denied", "Missing records", "Send records", "", "Payer wants records"),
            (details.ClaimConfigurationStatus, details.ClaimConfigurationReason, details.ResolutiveStep, details.TransferredDepartment, Assert.Single(details.Notes)));
        Assert.Equal(ResultStatus.NotFound, (await service.GetClaimDetails(Guid.NewGuid())).Status);
        // Once the role has a user, completing the claim hands it to that supervisor and its previous assignment to the current user.
        var supervisor = JobWorld.NewUser("Sue", await db.ApprovalManagements.Where(a => a.AppModuleId == t.Module).Select(a => a.SupervisorRole).SingleAsync());
        // A prior assignment on the claim held by another user, placed before the second update.
        var previous = new ClaimAssignment { ClaimId = claim.Id, AssignedUser = JobWorld.NewUser("Bill", await db.Roles.SingleAsync(r => r.Id == adminRole)), AppModuleId = t.Module };
        db.AddRange(supervisor, previous);
        await db.SaveChangesAsync();
        Assert.True((await service.UpdateClaimDetail(work)).IsSuccess);
        // Oldest first: the prior row now names the admin, and a new row names the supervisor.
        Assert.Equal([t.Admin, supervisor.Id], await db.ClaimAssignments.Where(a => a.ClaimId == claim.Id).OrderBy(a => a.CreatedAt).Select(a => a.AssignedUserId!.Value).ToListAsync());
        // Without a payer type the claim is unidentified; that inbox, sorted by status, shows its status too.
        saved.PayerTypeId = null;
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();
        // The true flag asks for the unidentified claims; sorted by status, the single claim shows
        // Denied.
        Assert.Equal("Denied", Assert.Single(((AllClaimsResponse)(await service.GetAllClaimsByFilter(new(), t.Module, null, true, ClaimsOrderBy.ClaimStatus)).Value.Data).Claims!).ClaimStatus);
    }

    [Fact]
    public async Task Notes_and_a_follow_up_alert_are_added_and_listed_and_the_ai_summary_comes_from_the_chat_model()
    {
        var t = await NewTenant("0");
        var claim = t.Rows[0];
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);
        foreach (var note in new[] { "Called the payer", "Payer will reprocess" })
            Assert.True((await service.AddClaimNote(new() { ClaimId = claim.Id, Note = note })).IsSuccess);
        // An empty note is refused with BadRequest.
        Assert.Equal(ResultStatus.BadRequest, (await service.AddClaimNote(new() { ClaimId = claim.Id, Note = "" })).Status);
        var notes = (IEnumerable<ClaimNotesResponse>)(await service.GetClaimNotes(new(), claim.Id)).Value.Data;
        // By default the newest note comes first.
        Assert.Equal(["Payer will reprocess", "Called the payer"], notes.Select(n => n.Note));
        Assert.All(notes, n => Assert.StartsWith("Org ", n.createdBy));
        // EarlierOnTop lists the notes oldest first.
        Assert.Equal(["Called the payer", "Payer will reprocess"], ((IEnumerable<ClaimNotesResponse>)(await service.GetClaimNotes(new() { FilterBy = ClaimNotesSearchOptions.EarlierOnTop }, claim.Id)).Value.Data).Select(n => n.Note));
        Assert.Equal("Called the payer", Assert.Single((IEnumerable<ClaimNotesResponse>)(await service.GetClaimNotes(new() { FilterBy = ClaimNotesSearchOptions.Notes, SearchTerm = "Called" }, claim.Id)).Value.Data).Note);

        // A three-day alert for the admin with its own note text.
        var alert = await service.AddClaimFollowUpAlert(new() { ClaimId = claim.Id, FollowUpAlertDays = 3, FollowUpDate = DateTime.UtcNow.AddDays(3), FollowUpUserId = t.Admin, NoteDetail = "Check the reprocessing" });
        Assert.True(alert.IsSuccess, alert.Message);
        // The detail reports the alert days as the string "3".
        Assert.Equal("3", (await service.GetClaimDetail(claim.Id)).Value.FollowUpAlertDays);
        // The alert's note is counted with the two notes, giving 3.
        Assert.Equal(3, ((SearchPageResponse<ClaimNotesSearchOptions>)(await service.GetClaimNotes(new(), claim.Id)).Value).TotalCount);

        // The chat model's answer is made from the claim the program describes to it.
        var summary = await service.GenerateAIBasedClaimSummary(claim.Id);
        Assert.True(summary.IsSuccess, summary.Message);
        // The answer must contain the claim's ClaimID, charge id, patient and practice.
        Assert.All(new[] { $"Claim {claim.ClaimID}", claim.ChargeID, claim.PatientName, claim.PracticeName }, value => Assert.Contains(value, summary.Value));
        // An unknown claim id gives NotFound.
        Assert.Equal(ResultStatus.NotFound, (await service.GenerateAIBasedClaimSummary(Guid.NewGuid())).Status);
    }

    [Fact]
    public async Task A_claim_document_is_uploaded_to_storage_listed_downloaded_and_deleted()
    {
        var t = await NewTenant("0");
        // A claim of a second tenant, used to check that documents cannot be added across tenants.
        var other = (await NewTenant("0")).Rows[0].Id;
        await using var scope = program.Scope(t.Claims);
        var documents = Get<IClaimDocumentService>(scope);
        var content = "Explanation of benefits"u8.ToArray();
        // Headers is set before ContentType because FormFile's ContentType setter writes into
        // Headers, which is null by default.
        var file = new FormFile(new MemoryStream(content), 0, content.Length, "file", "eob.txt") { Headers = new HeaderDictionary(), ContentType = "text/plain" };
        Assert.True((await documents.AddDocumentAsync(new() { file = file, fileName = "eob.txt", claimId = t.Rows[0].Id })).IsSuccess);
        // Another tenant's claim takes no document.
        Assert.Equal(ResultStatus.BadRequest, (await documents.AddDocumentAsync(new() { file = file, fileName = "eob.txt", claimId = other })).Status);
        // The refusal is also checked in the database: no document row exists for the other claim.
        Assert.False(await Get<DatabaseContext>(scope).ClaimDocuments.AnyAsync(d => d.ClaimId == other));

        // Found by a partial file name and ordered by file name.
        var listed = Assert.Single((IEnumerable<ClaimDocumentResponse>)(await documents.GetClaimDocumentsByFilter(new() { FilterBy = ClaimDocumentSearchOptions.FileName, SearchTerm = "eob" }, t.Rows[0].Id, GetClaimDocumentsOrderBy.FileName)).Value.Data);
        Assert.Equal("eob.txt", listed.fileName);
        // The creation-date filter takes today's UTC date as yyyy-MM-dd.
        Assert.Equal(listed.id, Assert.Single((IEnumerable<ClaimDocumentResponse>)(await documents.GetClaimDocumentsByFilter(new() { FilterBy = ClaimDocumentSearchOptions.CreatedAt, SearchTerm = DateTime.UtcNow.ToString("yyyy-MM-dd") }, t.Rows[0].Id, GetClaimDocumentsOrderBy.GetClaimDocumentCreatedAt)).Value.Data).id);
        // The result is a URL. Fetching it over HTTP returns the uploaded bytes, showing the file
        // reached storage.
        var url = await documents.DownloadDocumentAsync(listed.id);
        Assert.True(url.IsSuccess, url.Message);
        using var http = new HttpClient();
        Assert.Equal("Explanation of benefits", await http.GetStringAsync(url.Value));

        Assert.True((await documents.DeleteDocumentAsync(listed.id)).IsSuccess);
        // With no documents left, the filter answers NotFound rather than an empty page, and the
        // download is refused.
        Assert.Equal(ResultStatus.NotFound, (await documents.GetClaimDocumentsByFilter(new(), t.Rows[0].Id, GetClaimDocumentsOrderBy.NoSort)).Status);
        Assert.Equal(ResultStatus.BadRequest, (await documents.DownloadDocumentAsync(listed.id)).Status);
    }

    [Fact]
    public async Task A_claim_is_assigned_and_listed_and_approving_its_move_to_another_module_raises_the_update_event_that_assigns_it_there()
    {
        var t = await NewTenant("0");
        var claim = t.Rows[0];
        await using var scope = program.Scope(t.Claims);
        var service = Get<IClaimService>(scope);
        var db = Get<DatabaseContext>(scope);
        // The claim's first assignment: the admin in D1.
        Assert.True((await service.AssignClaimToUser(claim.Id, t.Admin, t.Module)).IsSuccess);

        // Module D2 takes Commercial claims for the Billers by a workload rule; one biller serves Commercial.
        var d2 = (await service.GetTransferredDepartmentsDdl(t.Module)).Value.Single(d => d.Department == "Insurance AR D2").Id;
        // The field and its Commercial value are built as one graph. The value's id is used only
        // after SaveChangesAsync has stored it.
        var field = new ClaimConfigurationRuleField { FieldName = "Payer Type", ModuleId = d2, ClaimConfigurationRuleFieldValues = [new() { FieldValue = "Commercial", ModuleId = d2 }] };
        db.ClaimConfigurationRuleFields.Add(field);
        await db.SaveChangesAsync();
        // A Billers role serving D2 with a daily capacity of five claims.
        var role = (await Get<IRoleService>(scope).CreateRole(new() { Name = "Billers", PerDayClaimCapacity = 5, AssignedModuleIds = [d2] })).Value.Id;
        // Email and username come from fresh GUIDs, so repeated runs never collide.
        var biller = new User { FullName = "Biller", Email = new Email($"{Guid.NewGuid():N}@claims.test"), Username = new Username(Guid.NewGuid().ToString("N")), Status = UserStatus.Active, RoleId = role, LastAccessAt = DateTime.UtcNow };
        db.Users.Add(biller);
        // Links the biller to D2's Commercial payer type value, the value the workload rule
        // matches.
        db.UserPayerTypes.Add(new UserPayerType { User = biller, PayerTypeId = field.ClaimConfigurationRuleFieldValues.First().Id });
        await db.SaveChangesAsync();
        // The rule sends claims whose Payer Type equals Commercial to the Billers role in D2.
        var rule = await Get<IWorkLoadManagementService>(scope).AddSingleWorkLoadRuleAsync(new() { RuleName = "Commercial", RoleId = role, AppModuleId = d2, WorkLoadManagementRuleDetail =
            [new() { ClaimConfigurationRuleFieldId = field.Id, ClaimConfigurationRuleFieldValueId = field.ClaimConfigurationRuleFieldValues.First().Id, Operation = "Equals", LogicalOperator = "==", DisplayOrder = 1 }] });
        Assert.True(rule.IsSuccess, rule.Message);

        // The claim is marked for D2 and then approved; approval is what moves it.
        var marked = await service.UpdateClaimDetail(new() { Id = claim.Id, TransferredDepartmentId = d2, Remarks = "Billing" });
        Assert.True(marked.IsSuccess, marked.Message);
        var approved = await service.ApprovePendingClaims(new() { ClaimsIdList = [claim.Id], ModuleId = t.Module });
        Assert.True(approved.IsSuccess, approved.Message);

        // Two assignments carry the claim's id in ImportedClaimId: the earlier D1 one and the new
        // D2 one.
        var assignments = (IEnumerable<ClaimAssignmentResponse>)(await service.GetClaimAssignmentsByFilter(new())).Value.Data;
        Assert.Equal(2, assignments.Count(a => a.ImportedClaimId == claim.Id));
        var today = (IEnumerable<ClaimAssignmentResponse>)(await service.GetClaimAssignmentsByFilter(new() { FilterBy = ClaimAssignmentSearchOptions.Date, SearchTerm = DateTime.UtcNow.ToString("yyyy-MM-dd") })).Value.Data;
        Assert.Equal(2, today.Count(a => a.ImportedClaimId == claim.Id));
        // ChargeAmount is written straight to the database so the amount filter has a value to
        // match.
        await db.Claims.Where(c => c.Id == claim.Id).ExecuteUpdateAsync(c => c.SetProperty(x => x.ChargeAmount, 250.5m));
        var byAmount = (IEnumerable<ClaimAssignmentResponse>)(await service.GetClaimAssignmentsByFilter(new() { FilterBy = ClaimAssignmentSearchOptions.Amount, SearchTerm = "250.5" })).Value.Data;
        Assert.Equal(2, byAmount.Count(a => a.ImportedClaimId == claim.Id));
        db.ChangeTracker.Clear();
        // Oldest first: the admin in D1, then the biller in D2, which shows the approval's update
        // event assigned the claim there.
        Assert.Equal([(t.Module, t.Admin), (d2, biller.Id)], (await db.ClaimAssignments.Where(a => a.ClaimId == claim.Id).OrderBy(a => a.CreatedAt).ToListAsync()).Select(a => (a.AppModuleId, a.AssignedUserId!.Value)));
    }
}
