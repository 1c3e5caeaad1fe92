/*
 * Integration tests for workload rules, automatic claim assignment and approval chains, all run
 * against the shared host fixture. Each test signs in a brand-new tenant and resolves its services
 * from scopes built on that tenant's claims, so stored data never crosses between tests. The first
 * test adds, reads, updates, switches, deletes and bulk-replaces rules through the workload
 * service. The second runs the claim assignment job and checks that a saved rule sends a matching
 * claim only to that rule's role. The third shows that an approval chain is refused until the
 * supervisor role has update permission in the module.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Interfaces.Admin;
using cyrelor.Application.Requests.Admin.WorkloadManagement;
using cyrelor.Application.Requests.Role;
using cyrelor.Application.Requests.WorkLoadManagement;
using cyrelor.Application.Responses.ApprovalManagement;
using cyrelor.Application.Responses.WorkLoadManagement;
using cyrelor.Domain.Entities.BackgroundJob;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Tests;

/// <summary>Workload rules and approval chains of a fresh tenant.</summary>
[Collection("program")]
public class WorkloadTests(ProgramFixture program)
{
    /// <summary>
    /// Resolves a required service from the scope, so a missing registration throws instead of
    /// returning null.
    /// </summary>
    private static T Get<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>The tenant's main module of this title.</summary>
    private static Task<Guid> Module(AsyncServiceScope scope, string title) =>
        Get<DatabaseContext>(scope).AppModules.Where(m => m.TenantId == Get<ITenantProvider>(scope).GetCurrentTenantId() && m.IsMainModule && m.Title == title)
            .Select(m => m.Id).SingleAsync();

    /// <summary>
    /// Creates a role through the role service and fails the test with the service's own message if
    /// creation is refused. The capacity becomes the role's per-day claim capacity, which the
    /// capacity report later shows as DailyWorkLoadLimit.
    /// </summary>
    private static async Task<Guid> NewRole(AsyncServiceScope scope, string name, int capacity, params Guid[] modules)
    {
        var role = await Get<IRoleService>(scope).CreateRole(new CreateRoleRequest { Name = name, PerDayClaimCapacity = capacity, AssignedModuleIds = modules });
        Assert.True(role.IsSuccess, role.Message);
        return role.Value.Id;
    }

    /// <summary>
    /// Builds a rule with one detail that matches the field's first value with "Equals". The
    /// field's values must already be loaded and non-empty, or First throws.
    /// </summary>
    private static CreateWorkLoadManagementRequest Rule(string name, Guid role, Guid module, ClaimConfigurationRuleField field) => new()
    {
        RuleName = name, RoleId = role, AppModuleId = module,
        WorkLoadManagementRuleDetail = [new() { ClaimConfigurationRuleFieldId = field.Id, ClaimConfigurationRuleFieldValueId = field.ClaimConfigurationRuleFieldValues.First().Id, Operation = "Equals", LogicalOperator = "==", DisplayOrder = 1 }]
    };

    [Fact]
    public async Task Workload_rules_are_added_read_updated_switched_deleted_and_replaced_as_a_set()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        // Declared outside the scopes so that the later scopes can reach the same rule and role.
        Guid id, role;
        await using (var scope = program.Scope(claims))
        {
            var service = Get<IWorkLoadManagementService>(scope);
            var context = Get<DatabaseContext>(scope);
            var module = await Module(scope, "Insurance AR D1");
            role = await NewRole(scope, "Coders", 10, module);
            // The field and its single "Commercial" value are saved before any rule, so the rule's
            // detail points at stored rows.
            var field = new ClaimConfigurationRuleField { FieldName = "Payer Type", ModuleId = module, ClaimConfigurationRuleFieldValues = [new() { FieldValue = "Commercial", ModuleId = module }] };
            context.ClaimConfigurationRuleFields.Add(field);
            await context.SaveChangesAsync();

            var added = await service.AddSingleWorkLoadRuleAsync(Rule("Commercial claims", role, module, field));
            Assert.True(added.IsSuccess, added.Message);
            // The rule-name filter with "Commercial" should match only the new rule. The cast
            // assumes the page's Data holds a List<WorkLoadResponse>.
            var page = await service.GetWorkLoadManagementByFilter(new() { FilterBy = WorkloadManagementSearchOptions.RuleName, SearchTerm = "Commercial" }, OrderByEnums.GetWorkLoadManagementOrderBy.Name);
            var found = Assert.Single((List<WorkLoadResponse>)page.Value.Data);
            id = found.Id;
            // A new rule starts as Active and keeps the one detail that Rule built.
            Assert.Equal(("Commercial claims", "Active", 1), (found.RuleName, found.Status, found.WorkloadManagementRuleDetails.Count));

            var byId = (await service.GetWorkLoadManagementById(id)).Value;
            Assert.Equal((role, module, "Active"), (byId.RoleId, byId.AppModuleId, byId.Status));
            Assert.NotEmpty(byId.CreatedByName!);
            // Looking up by role and listing all rules must give the same rule as the lookup by
            // id. The full list holds exactly one rule because the tenant is new.
            foreach (var read in new[] { (await service.GetWorkLoadManagementByRoleId(role)).Value, Assert.Single((await service.GetWorkLoadManagement()).Value) })
                Assert.Equal((id, "Commercial claims", byId.CreatedByName), (read.Id, read.RuleName, read.CreatedByName));

            // Update: the kept detail changes, a new one comes in.
            var detail = byId.WorkloadManagementRuleDetails.Single();
            // The added detail reuses the kept detail's value id, so one rule may hold two details
            // on the same field value.
            var updated = await service.UpdateWorkLoadManagementRule(new UpdateWorkLoadManagementRequest
            {
                Id = id, RoleId = role, AppModuleId = module, RuleName = "Commercial or Medicare",
                WorkLoadManagementRuleDetail =
                [
                    new() { Id = detail.Id, ClaimConfigurationRuleFieldId = field.Id, ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId!.Value, Operation = "NotEquals", LogicalOperator = "OR", DisplayOrder = 1 },
                    new() { ClaimConfigurationRuleFieldId = field.Id, ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId!.Value, Operation = "Equals", LogicalOperator = "==", DisplayOrder = 2 }
                ]
            });
            Assert.True(updated.IsSuccess, updated.Message);

            // The capacity report lists this tenant's roles but Admin: 10 a day, none processed yet.
            var report = await service.GetWorkLoadManagementRoleBased(new() { FilterBy = WorkLoadSearchOptions.None });
            var rows = (List<WorkLoadRoleBasedResponse>)report.Value.Data;
            // The names are sorted first, so the check does not depend on the report's order.
            // "User" is a role the new tenant already has.
            Assert.Equal(["Coders", "User"], rows.Select(r => r.RoleName).Order());
            var coders = rows.Single(r => r.RoleId == role);
            // The role has a limit of 10 and has processed 0 claims, so the report shows 10
            // remaining.
            Assert.Equal((10, 0, 10, module), (coders.DailyWorkLoadLimit, coders.ProcessedClaims, coders.RemainingClaims, coders.AssignedModules.Single().Id));
            // A role-name search that matches nothing still counts as a success.
            Assert.True((await service.GetWorkLoadManagementRoleBased(new() { FilterBy = WorkLoadSearchOptions.RoleName, SearchTerm = "nobody" })).IsSuccess);
        }
        await using (var scope = program.Scope(claims))
        {
            var service = Get<IWorkLoadManagementService>(scope);
            var rule = (await service.GetWorkLoadManagementById(id)).Value;
            // Sorting the operations and putting the rule name in front checks the new name and
            // both details in one string.
            Assert.Equal("Commercial or Medicare Equals NotEquals", string.Join(" ", rule.WorkloadManagementRuleDetails.Select(d => d.Operation).Order().Prepend(rule.RuleName)));
            // Switching the status off makes the rule read back as "Inactive".
            Assert.True((await service.UpdateWorkloadRuleStatus(id, false)).IsSuccess);
            Assert.Equal("Inactive", (await service.GetWorkLoadManagementByRoleId(role)).Value.Status);
        }
        await using (var scope = program.Scope(claims))
        {
            var service = Get<IWorkLoadManagementService>(scope);
            Assert.True((await service.DeleteWorkloadRule(id)).IsSuccess);
            // After deletion, a lookup by id reports NotFound rather than returning the deleted
            // rule.
            Assert.Equal(ResultStatus.NotFound, (await service.GetWorkLoadManagementById(id)).Status);
            // The rule's details are soft-deleted with it.
            Assert.All(await Get<DatabaseContext>(scope).WorkLoadManagementRuleDetails.IgnoreQueryFilters().Where(d => d.WorkLoadManagementRuleId == id).ToListAsync(),
                d => Assert.True(d.IsDeleted));

            // A set replaces every rule of the tenant; one invalid entry refuses the whole set.
            var module = await Module(scope, "Insurance AR D1");
            // Include loads the field's values, which Rule needs. SingleAsync works because this
            // tenant's module holds only the field saved in the first scope.
            var field = await Get<DatabaseContext>(scope).ClaimConfigurationRuleFields.Include(f => f.ClaimConfigurationRuleFieldValues).SingleAsync(f => f.ModuleId == module);
            // The second entry carries an empty role id, so the whole set is refused with
            // BadRequest.
            Assert.Equal(ResultStatus.BadRequest, (await service.AddWorkLoadRulesAsync([Rule("A", role, module, field), Rule("B", Guid.Empty, module, field)])).Status);
            // "Old" is added so the next call can show that a successful set removes rules that
            // already exist.
            await service.AddSingleWorkLoadRuleAsync(Rule("Old", role, module, field));
            var set = await service.AddWorkLoadRulesAsync([Rule("A", role, module, field), Rule("B", role, module, field)]);
            Assert.True(set.IsSuccess, set.Message);
            // Exactly two rules remain, each with one detail, so "Old" is gone and nothing from
            // the refused set was kept.
            Assert.Equal([1, 1], (await service.GetWorkLoadManagement()).Value.Select(r => r.WorkloadManagementRuleDetails.Count));
            Assert.Equal(["A", "B"], await Get<DatabaseContext>(scope).WorkLoadManagementRules.Where(r => r.RoleId == role).Select(r => r.RuleName).OrderBy(n => n).ToListAsync());
        }
    }

    [Fact]
    public async Task A_saved_rule_gives_a_matching_claim_to_its_role_in_the_background_assignment()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        User coder, biller;
        Claim claim;
        await using (var scope = program.Scope(claims))
        {
            var context = Get<DatabaseContext>(scope);
            var module = await Module(scope, "Insurance AR D1");
            // Both roles get the same capacity of 5, so capacity cannot decide between them.
            var (coders, billers) = (await NewRole(scope, "Coders", 5, module), await NewRole(scope, "Billers", 5, module));
            var field = new ClaimConfigurationRuleField { FieldName = "Payer Type", ModuleId = module, ClaimConfigurationRuleFieldValues = [new() { FieldValue = "Commercial", ModuleId = module }] };
            var commercial = field.ClaimConfigurationRuleFieldValues.First();
            // Both users handle the payer type and have room; only the rule tells them apart.
            (coder, biller) = (JobWorld.NewUser("Coder", await context.Roles.FindAsync(coders)), JobWorld.NewUser("Biller", await context.Roles.FindAsync(billers)));
            // Adding the field also adds its value through the collection, so one save stores the
            // field, its value and both users.
            context.AddRange(field, coder, biller);
            // Both users are linked to the Commercial payer type.
            context.UserPayerTypes.AddRange(new UserPayerType { UserId = coder.Id, PayerTypeId = commercial.Id }, new UserPayerType { UserId = biller.Id, PayerTypeId = commercial.Id });
            await context.SaveChangesAsync();
            // The rule names only the Coders role.
            var added = await Get<IWorkLoadManagementService>(scope).AddSingleWorkLoadRuleAsync(Rule("Commercial claims", coders, module, field));
            Assert.True(added.IsSuccess, added.Message);
            // The claim belongs to the same module and carries the Commercial payer type, so it
            // matches the rule's one detail.
            claim = new JobWorld { Module = await context.AppModules.FindAsync(module), PayerType = commercial }.NewClaim(1);
            context.Claims.Add(claim);
            await context.SaveChangesAsync();
        }

        // The job runs in a plain scope from the host's services, not in one built from the
        // tenant's claims.
        using (var job = program.Factory.Services.CreateScope())
            await job.ServiceProvider.GetRequiredService<IClaimAssignmentService>().AssignClaims();

        using var check = program.Factory.Services.CreateScope();
        // Gathers everyone assigned this claim plus any claim given to the biller. A result of
        // only the coder shows that the claim went to the coder and the biller received nothing.
        var assignees = await check.ServiceProvider.GetRequiredService<DatabaseContext>().ClaimAssignments
            .Where(a => a.ClaimId == claim.Id || a.AssignedUserId == biller.Id).Select(a => a.AssignedUserId).Distinct().ToListAsync();
        Assert.Equal([coder.Id], assignees);
    }

    [Fact]
    public async Task An_approval_chain_is_saved_once_the_supervisor_may_update_in_the_module_then_read_and_deleted()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var service = Get<IApprovalManagementService>(scope);
        var context = Get<DatabaseContext>(scope);
        var module = await Module(scope, "Insurance AR D1");
        var (coder, lead) = (await NewRole(scope, "Coders", 10, module), await NewRole(scope, "Leads", 5, module));
        // One chain entry makes Leads the supervisor of Coders in the module.
        var chain = new CreateApprovalManagementRequestList { ApprovalManagementList = [new() { AppModuleId = module, SupervisorRoleId = lead, RoleIdList = [coder] }] };

        var refused = await service.SaveApprovalManagement(chain);
        // The first save is refused because Leads lacks update permission, and the message names
        // the role.
        Assert.Equal((ResultStatus.BadRequest, "Please assign the pending approval update permission to this Leads first!"), (refused.Status, refused.Message));

        // Update permission on one of the module's sub-modules is enough.
        context.Permissions.Add(new Permission { RoleId = lead, IsUpdate = true, AppModuleId = await context.AppModules.Where(m => m.ParentId == module && m.Title == "All Claims").Select(m => m.Id).SingleAsync() });
        // Update permission on "All Claims", a child of the module, is enough for the second save
        // to pass.
        await context.SaveChangesAsync();
        var saved = await service.SaveApprovalManagement(chain);
        Assert.True(saved.IsSuccess, saved.Message);

        var read = Assert.Single((await service.GetApprovalManagementByModule(module)).Value);
        // The read-back entry resolves both role ids to their names.
        Assert.Equal((lead, "Leads", coder, "Coders"), (read.SupervisorRole.Id, read.SupervisorRole.Name, read.RolesList.Single().Id, read.RolesList.Single().Name));

        // Deletion works by module id. Reading the module afterwards gives an empty list rather
        // than a failure.
        Assert.True((await service.DeleteApprovalManagement(module)).IsSuccess);
        Assert.Empty((await service.GetApprovalManagementByModule(module)).Value);
    }
}
