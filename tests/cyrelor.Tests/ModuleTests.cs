/*
 * Exercises the app-module service on a freshly registered tenant. The main modules and their
 * sub-modules are read first. Items are then added under two sub-modules and granted to the
 * admin's role, which builds the full tree. A main module is then added, renamed, switched off and
 * deleted, and the count returns to where it started. A second test reads the tenant's settings,
 * updates them, and checks the admin settings service sees the change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Admin.AppModule;
using cyrelor.Application.Requests.Admin.WorkloadManagement;
using cyrelor.Application.Requests.Permission;
using cyrelor.Application.Requests.Role;
using cyrelor.Application.Requests.Setting;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Enums;

namespace cyrelor.Tests;

/// <summary>The app-module tree and its upkeep, and the tenant's settings.</summary>
[Collection("program")]
public class ModuleTests(ProgramFixture program)
{
    /// <summary>
    /// GetRequiredService throws when the type is not registered, so a missing registration fails
    /// the test here rather than giving null.
    /// </summary>
    private static T Get<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task Modules_are_listed_as_a_tree_by_role_and_user_and_added_updated_switched_off_and_deleted()
    {
        // A new tenant per test keeps the counts below apart from the other tests, which share one
        // program and one database.
        var (claims, email) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var modules = Get<IAppModule>(scope);
        var context = Get<DatabaseContext>(scope);
        var admin = await context.Users.SingleAsync(u => u.Email.Address == email);
        var mains = (await modules.GetMainModules()).Value;
        // A newly registered tenant has exactly twelve main modules; the last assertion of this
        // test checks against the same number.
        Assert.Equal(12, mains.Count);
        var main = mains.Single(m => m.Name == "Insurance AR D1");
        Assert.Equal("PA", mains.Single(m => m.Name == "Pre-Authorization").Abbreviation);

        var subs = (await modules.GetModules(main.Id)).Value;
        Assert.Equal(["All Claims", "Workflows", "Rules"], subs.Take(3).Select(s => s.Title));
        // An unknown parent id gives NotFound, not an empty list.
        Assert.Equal(ResultStatus.NotFound, (await modules.GetModules(Guid.NewGuid())).Status);

        // Two items under Workflows and one under Rules, all granted to the admin's role, make both expandable.
        var (workflows, rules) = (subs.Single(s => s.Title == "Workflows").Id, subs.Single(s => s.Title == "Rules").Id);
        foreach (var (title, parent) in new[] { ("Open", workflows), ("Closed", workflows), ("Payer rules", rules) })
            Assert.True((await modules.AddModule(new CreateAppModuleRequest { Title = title, ParentId = parent, IsMainModule = false })).IsSuccess);
        // The new items' ids are read back from the database, since AddModule is only checked for
        // success.
        var items = await context.AppModules.Where(m => m.ParentId == workflows || m.ParentId == rules).ToListAsync();
        // Each permission names the main module, the item's parent sub-module, the item and the
        // admin's role; RoleId is taken as set for a registered admin.
        await Get<IPermissionService>(scope).SavePermissions(new PermissionsRequest
        {
            permissions = items.Select(i => new PermissionVM { MainModuleId = main.Id, SubModuleId = i.ParentId!.Value, SubModuleItemId = i.Id, RoleId = admin.RoleId!.Value }).ToList()
        });
        var tree = (await modules.GetCompleteSubModules(main.Id)).Value;
        Assert.Equal(10, tree.Count);
        // Sorting and then reversing makes the check independent of the order the tree returns:
        // ascending gives Closed, Open, and reversed gives Open, Closed.
        Assert.Equal(["Open", "Closed"], tree.Single(t => t.SubModule.Title == "Workflows").SubModuleItems.Select(i => i.Title).Order().Reverse());
        Assert.Equal(["Payer rules"], tree.Single(t => t.SubModule.Title == "Rules").SubModuleItems.Select(i => i.Title));

        // The role gets only this one main module, so looking it up by role id must return exactly
        // that id.
        var role = await Get<IRoleService>(scope).CreateRole(new CreateRoleRequest { Name = "Coder", AssignedModuleIds = [main.Id] });
        Assert.Equal([main.Id], (await modules.GetMainModulesByRoleId(role.Value.Id)).Value.Select(m => m.Id));
        // Registration links the new admin to every main module, as the seed does for its admin.
        Assert.Equal(mains.Select(m => m.Id).Order(), (await modules.GetMainModulesAssignedToUser()).Value.Select(m => m.Id).Order());

        // No ParentId is given, so the module is a main one; the abbreviation is expected to be
        // the title's initials, Quality Audit giving QA, and the status active.
        Assert.True((await modules.AddModule(new CreateAppModuleRequest { Title = "Quality Audit", Index = 99, PrimaryColor = "#123456" })).IsSuccess);
        var added = (await modules.GetMainModules()).Value.Single(m => m.Name == "Quality Audit");
        Assert.Equal(("QA", "#123456", true), (added.Abbreviation, added.PrimaryColor, added.Status));
        Assert.Null((await modules.GetModuleById(added.Id)).Value.ParentId);

        Assert.True((await modules.UpdateModule(new UpdateAppModuleRequest { Id = added.Id, Title = "Quality Review", Index = 99 })).IsSuccess);
        Assert.Contains("Quality Review", (await modules.GetMainModuleDDls()).Value.Select(m => m.Name));
        // Switching the module off removes it from the dropdown list, as the next assertion
        // checks.
        Assert.True((await modules.UpdateAppModuleStatus(new UpdateAppModuleStatusRequest { Id = added.Id, IsActive = false })).IsSuccess);
        Assert.DoesNotContain("Quality Review", (await modules.GetMainModuleDDls()).Value.Select(m => m.Name));
        Assert.True((await modules.DeleteModule(added.Id)).IsSuccess);
        // After deletion the list is back to the twelve main modules counted at the start.
        Assert.Equal(12, (await modules.GetMainModules()).Value.Count);
    }

    [Fact]
    public async Task The_tenant_reads_and_changes_its_admins_settings()
    {
        var (claims, _) = await SignIn.NewTenant(program);
        await using var scope = program.Scope(claims);
        var settings = Get<ISettingService>(scope);
        var read = await settings.GetSettings();
        Assert.True(read.IsSuccess, read.Message);
        // These are the defaults a newly registered tenant's admin gets.
        Assert.Equal(("Asia/Karachi", "dd/MM/yyyy", "hh:mm tt"), (read.Value.TimeZone, read.Value.DateFormat, read.Value.TimeFormat));

        var updated = await settings.UpdateSettings(new UpdateSettingRequest { TimeZone = "America/New_York", DateFormat = "MM/dd/yyyy", TimeFormat = "HH:mm" });
        Assert.True(updated.IsSuccess, updated.Message);
        read = await settings.GetSettings();
        Assert.Equal(("America/New_York", "MM/dd/yyyy", "HH:mm"), (read.Value.TimeZone, read.Value.DateFormat, read.Value.TimeFormat));
        // The tenant admin settings read the same stored values, so an update made through the
        // setting service reaches them.
        var admin = await Get<ITenantSettingService>(scope).GetTenantAdminSettings();
        Assert.Equal(("America/New_York", "MM/dd/yyyy"), (admin.Timezone, admin.DateFormat));
    }
}
