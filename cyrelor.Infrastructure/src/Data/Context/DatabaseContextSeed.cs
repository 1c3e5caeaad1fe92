/*
 * Loads reference and configuration data into the database through DatabaseContext.
 * EnsureSeedDataAsync is the entry point. It switches off change detection and query tracking,
 * then reads JSON files from a Seeds folder beside the executing assembly and passes them through
 * AddEntitiesIfNotExistsAsync, which adds new rows and overwrites existing ones by Id. After that
 * it gives the admin role and the admin user access to the tenant's modules, and inserts fixed
 * placeholders, states and RVU bundling texts only when their tables are empty. Each seeding group
 * sits in its own try, so one failing group does not stop the later ones. SeedClaimConfigFields,
 * SeedClaimConfigurationRuleFieldValues and SeedWorkloadRulesAsync are not called by
 * EnsureSeedDataAsync, and they must run in that order, each taking the lists returned by the
 * earlier ones, because later steps look up ids by name in those lists.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Enums.RolePermission;
using Ardalis.GuardClauses;
using cyrelor.Shared.Extensions;

namespace cyrelor.Infrastructure.Data.Context;

/// <summary>
/// A static holder for the seed routines. None of its methods keeps state between calls except the
/// seed folder path, which is computed once when the type is first used.
/// </summary>
public static class DatabaseContextSeed
{
    /// <summary>
    /// Used only to build FolderPath at the bottom of the class, relative to the directory of the
    /// executing assembly.
    /// </summary>
    private const string SeedFolderName = "Seeds";

    /// <summary>
    /// An extension method on DatabaseContext that callers can run on every start. JSON-backed rows
    /// are inserted or overwritten by Id. Admin links and permissions are added only where they are
    /// missing. The other fixed lists are inserted only into empty tables. Exceptions from the
    /// seeding steps do not reach the caller.
    /// </summary>
    public static async Task EnsureSeedDataAsync(this DatabaseContext context)
    {
        // A null context throws here, before the change-tracker settings are touched, so nothing
        // needs restoring on that path.
        Guard.Against.Null(context, nameof(context));

        // With automatic detection off, SaveChanges does not scan tracked entities for edits. Only
        // changes that are marked explicitly are written, such as Add, Attach followed by
        // SetValues, or UpdateRange.
        context.ChangeTracker.AutoDetectChangesEnabled = false;
        // Queries return untracked entities, so lookups in the admin helpers and the existence
        // checks do not leave rows attached to the context between steps.
        context.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;

        // Catches anything not handled by an inner try, such as a failure in AddStatesIfNotExists
        // or AddRVUBundlingLogics. That ends the remaining steps, but the settings are still
        // restored afterwards.
        try
        {
            // Tenant, Role and User share one try. If the Tenant file fails, the Role and User
            // files are not attempted on this run.
            try
            {
                // Each call reads, merges and saves its own file, so a file that saved
                // successfully stays saved even if a later one fails.
                await AddEntitiesIfNotExistsAsync<Tenant>(context, "Tenant.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<Role>(context, "Role.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<User>(context, "User.json", a => a.Id);
            }
            catch (Exception)
            {
            }

            try
            {
                // Settings are in their own group, so a failure in the tenant, role or user group
                // does not prevent them from loading.
                await AddEntitiesIfNotExistsAsync<Setting>(context, "Settings.json", a => a.Id);
            }
            catch (Exception)
            {
            }

            // All module files share one try and load in the order listed, not in the order of
            // their numeric prefixes. A failure in the first file, 03_AppModulesAL.json, for
            // example a missing file, means the other twenty are not loaded on this run.
            try
            {
                // Every module file is keyed by Id. A module that appears in two files is inserted
                // by the first file and then overwritten by the second.
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "03_AppModulesAL.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "02_AppModulesAP.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "01_AppModulesARD1.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "11_AppModulesARD2.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "09_AppModulesCP.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "05_AppModulesCR.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "06_AppModulesEN.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "08_AppModulesMC.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "07_AppModulesPA.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "12_AppModulesPM.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "10_AppModulesPP.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "04_AppModulesPV.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "13_AppModulesSH.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "14_AppModulesBV.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "15_AppModulesMR.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "16_AppModulesNG.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "17_AppModulesSC.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "18_AppModulesNA.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "19_AppModulesQA.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "20_AppModulesAC.json", a => a.Id);
                await AddEntitiesIfNotExistsAsync<AppModule>(context, "21_AppModulesIN.json", a => a.Id);
            }
            catch (Exception)
            {
            }

            // Statuses load in their own group, independent of the module group above.
            try
            {
                // Loads the statuses from Status.json, matched by Id.
                await AddEntitiesIfNotExistsAsync<ClaimConfigurationStatus>(context, "Status.json", a => a.Id);
            }
            catch (Exception)
            {
            }

            // The two reason files have separate trys, so a failure with one file does not keep
            // the other from loading.
            try
            {
                // Loads reasons from ReasonARD1.json, matched by Id.
                await AddEntitiesIfNotExistsAsync<ClaimConfigurationReason>(context, "ReasonARD1.json", a => a.Id);
            }
            catch (Exception)
            {
            }

            try
            {
                // Loads reasons from the second file, whose name contains an ampersand that is
                // passed unchanged to Path.Combine.
                await AddEntitiesIfNotExistsAsync<ClaimConfigurationReason>(context, "ReasonA&L.json", a => a.Id);
            }
            catch (Exception)
            {
            }

            // The two resolutive-step files also have separate trys, like the reason files.
            try
            {
                // Loads resolutive steps from ResolutiveStepARD1.json, matched by Id.
                await AddEntitiesIfNotExistsAsync<ResolutiveStep>(context, "ResolutiveStepARD1.json", a => a.Id);
            }
            catch (Exception)
            {
            }

            try
            {
                // Loads resolutive steps from the second file in the same way.
                await AddEntitiesIfNotExistsAsync<ResolutiveStep>(context, "ResolutiveStepA&L.json", a => a.Id);
            }
            catch (Exception)
            {
            }

            // These three steps run after the module, role and user files because they read
            // AppModules, Roles and Users to decide what to link. Each of them catches its own
            // exceptions.
            await AddPermissionsForAdminUser(context);
            // Links the admin role to the tenant's main modules only, unlike the permission step,
            // which covers every module.
            await AddRoleAppModulesForAdminUser(context);
            // Links the admin user to the same set of main modules.
            await AddUserAppModulesForAdminUser(context);

            try
            {
                // Inserts placeholders only when the table is empty, and has its own try so a
                // failure here still lets states and RVU texts run.
                await SeedPlaceholders(context);
            }
            catch (Exception)
            {
            }

            // Not wrapped in a try of its own. An exception here skips AddRVUBundlingLogics and
            // the final save, and is caught by the outer catch.
            await AddStatesIfNotExists(context);
            // Like the states step, inserts rows only when the table is empty.
            await AddRVUBundlingLogics(context);

            // Each helper has already saved its own changes, so this call writes only whatever is
            // still pending in the change tracker.
            await context.SaveChangesAsync();

        }
        catch (Exception)
        {
        }


        // Restores the default so later uses of the same context detect changes again. This line
        // is reached whenever the guard passes, because the outer catch takes all exceptions.
        context.ChangeTracker.AutoDetectChangesEnabled = true;
        // Turns query tracking back on for later users of the same context.
        context.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.TrackAll;
    }

    /// <summary>
    /// Grants the admin role full rights, with view, create, update, delete, import and Level1
    /// visibility, on every module of the tenant (the fixed one unless another is given) that it
    /// has no permission for yet. Running it again adds only the modules that were added since the
    /// last run.
    /// </summary>
    public static async Task AddPermissionsForAdminUser(DatabaseContext context, string tenantId = "5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
    {
        // Any exception, from a query or from the save, ends the method without a partial save,
        // because all rows are written by the single save at the end.
        try
        {
            // Only the modules of the tenant get its admin permissions.
            var modules = context.AppModules
                .Where(a => a.TenantId == Guid.Parse(tenantId)).ToList();

            // Takes the id of the first role named exactly Admin in the tenant.
            var adminRoleId = context.Roles.Where(r => r.Name == "Admin" && r.TenantId == Guid.Parse(tenantId))
                ?.Select(r => r.Id)
                .FirstOrDefault();

            // The module ids that this role already has a permission for, loaded into a list so
            // the filter below runs in memory.
            var existingPermissionModuleIds = context.Permissions
                .Where(p => p.RoleId == adminRoleId)
                .Select(p => p.AppModuleId)
                .ToList();

            // The set difference that makes reruns add only what is missing. With 5 tenant modules
            // and 3 of them already permitted, 2 permissions are created.
            var modulesToAdd = modules
                .Where(a => !existingPermissionModuleIds.Contains(a.Id))
                .ToList();

            // Built up in memory and added in a single AddRange, so all of the new rows go out in
            // one save.
            var adminPermissions = new List<Permission>();

            foreach (var module in modulesToAdd)
            {
                // Each new permission gets every flag set to true, and its TenantId is parsed from
                // the same tenantId string used by the queries above.
                adminPermissions.Add(new Permission
                {
                    IsView = true,
                    IsCreate = true,
                    IsUpdate = true,
                    IsDelete = true,
                    IsImport = true,
                    VisibilityLevel = PermissionVisibilityLevel.Level1,
                    RoleId = adminRoleId ?? Guid.Empty,
                    AppModuleId = module.Id,
                    TenantId = Guid.TryParse(tenantId, out var globalTenantId)
                        ? globalTenantId
                        : Guid.Empty
                });
            }

            // When the list is empty, the save below has nothing new to write.
            context.Permissions.AddRange(adminPermissions);
            // Writes the new permissions right away, before the role links are computed, and does
            // not wait for the final save in EnsureSeedDataAsync.
            await context.SaveChangesAsync();
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// Links the admin role to the main modules only, meaning those with IsMainModule set, of the
    /// tenant (the fixed one unless another is given). Links that already exist are skipped, so
    /// the step can run more than once.
    /// </summary>
    public static async Task AddRoleAppModulesForAdminUser(DatabaseContext context, string tenantId = "5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
    {
        // Exceptions are swallowed here in the same way as in the permission step, so a failure
        // leaves EnsureSeedDataAsync to go on with the user links.
        try
        {
            // Limited to modules that have IsMainModule set and belong to the tenant.
            var modules = context.AppModules
                .Where(a => a.TenantId == Guid.Parse(tenantId) && a.IsMainModule).ToList();

            // Looked up again rather than shared with the permission step, so this method can run
            // on its own.
            var adminRoleId = context.Roles.Where(r => r.Name == "Admin" && r.TenantId == Guid.Parse(tenantId))
                ?.Select(r => r.Id)
                .FirstOrDefault();

            // The module ids already linked to the role. Any module in this list is skipped below.
            var existingRoleAppModuleModuleIds = context.RoleAppModules
                .Where(p => p.RoleId == adminRoleId)
                .Select(p => p.AppModuleId)
                .ToList();

            // Keeps only the main modules that have no link yet. A second run with no new modules
            // produces an empty list.
            var modulesToAdd = modules
                .Where(a => !existingRoleAppModuleModuleIds.Contains(a.Id))
                .ToList();

            // Despite the variable name, this list holds RoleAppModule links, not Permission rows.
            var adminPermissions = new List<RoleAppModule>();

            foreach (var module in modulesToAdd)
            {
                // Each link records the role, the module and the tenant parsed from tenantId.
                adminPermissions.Add(new RoleAppModule()
                {
                    RoleId = adminRoleId ?? Guid.Empty,
                    AppModuleId = module.Id,
                     TenantId = Guid.TryParse(tenantId, out var globalTenantId)
                        ? globalTenantId
                        : Guid.Empty
                });
            }

            // Adds all the new links together, so that one save writes them.
            context.RoleAppModules.AddRange(adminPermissions);
            // Saves the role links before the user-link step runs.
            await context.SaveChangesAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Links the admin user, found by email address, to each main module of the tenant (the fixed
    /// one unless another is given) that it is not linked to yet.
    /// </summary>
    public static async Task AddUserAppModulesForAdminUser(DatabaseContext context, string tenantId = "5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A", string adminEmail = "admin@yopmail.com")
    {
        // A failure anywhere in this method is caught here, and no user links are saved.
        try
        {
            // The same main-module filter as the role links use, so the role and the admin user
            // end up linked to the same modules.
            var modules = context.AppModules
                .Where(a => a.TenantId == Guid.Parse(tenantId) && a.IsMainModule).ToList();

            // Takes the first user whose email address equals adminEmail, without filtering by
            // tenant. The id is null when no such user exists.
            var adminUserId = context.Users.Where(r => r.Email.Address == adminEmail)
                .FirstOrDefault()?.Id;

            // The module ids already linked to that user, used to skip them below.
            var existingUserAppModuleModuleIds = context.UserAppModules
                .Where(p => p.UserId == adminUserId)
                .Select(p => p.AppModuleId)
                .ToList();

            // An in-memory difference, so only the missing user links are created.
            var modulesToAdd = modules
                .Where(a => !existingUserAppModuleModuleIds.Contains(a.Id))
                .ToList();

            var adminPermissions = new List<UserAppModule>();

            foreach (var module in modulesToAdd)
            {
                // Builds one UserAppModule for each missing main module, with the tenant parsed
                // from tenantId.
                adminPermissions.Add(new UserAppModule()
                {
                    UserId = adminUserId ?? Guid.Empty,
                    AppModuleId = module.Id,
                     TenantId = Guid.TryParse(tenantId, out var globalTenantId)
                        ? globalTenantId
                        : Guid.Empty
                });
            }

            // Queues the new user links for the save below.
            context.UserAppModules.AddRange(adminPermissions);
            // Saves the user links in their own call, separate from the role links and
            // permissions.
            await context.SaveChangesAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Inserts five fixed bundling rule texts for the fixed tenant, but only when the
    /// RVUBundlingLogics table has no rows at all, whatever their tenant. If even one row exists,
    /// nothing is added or changed.
    /// </summary>
    public static async Task AddRVUBundlingLogics(DatabaseContext context)
    {
        // A synchronous existence query. With query tracking off, it loads nothing into the
        // context.
        var exists = context.RVUBundlingLogics.Any();
        if (!exists)
        {
            // The texts are stored as they are. SortOrder numbers them 1 to 5 in list order.
            var rvuLogics = new List<RVUBundlingLogic>()
                {
                    new()
                    {
                        // Fixed ids give these rows the same keys in every database that is seeded
                        // this way.
                        Id = Guid.Parse("AA7C2A55-E80D-41B2-81E8-EC42EAB9A172"),
                        Text = "CPT code with highest RVU will have 100% consideration; other CPT codes will be considered 50%. Add on will be considered at 100%",
                        CreatedAt = DateTime.UtcNow, TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"), SortOrder = 1
                    },
                    new()
                    {
                        Id = Guid.Parse("6732FAFF-B0C0-4360-83DD-92D5E55BEEA1"),
                        Text = "Add on codes don’t have any reduction for units",
                        CreatedAt = DateTime.UtcNow, TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"), SortOrder = 2
                    },
                    new()
                    {
                        Id = Guid.Parse("F4F186F5-D434-43DA-A459-6F896B6F74B7"),
                        Text = "For all other codes 1st unit will be 100% rest units will be at 50%",
                        CreatedAt = DateTime.UtcNow, TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"), SortOrder = 3
                    },
                    new()
                    {
                        Id = Guid.Parse("4F5C3F15-967F-4103-8B4B-B1084962A3D2"),
                        Text = "For pip bundling reduction is not based on RVU (CPT code with highest fee should be considered at 100% rest CPT codes will go at 50%). Addon code is always 100%",
                        CreatedAt = DateTime.UtcNow, TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"), SortOrder = 4
                    },
                    new()
                    {
                        Id = Guid.Parse("9368F081-ECC3-45A1-A1EA-3AF2C6965952"),
                        Text = "If one CPT code is not present in PIP fee schedule then consider picking the cost at 80th percentile of UCR",
                        CreatedAt = DateTime.UtcNow, TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"), SortOrder = 5
                    }
                };

            // Queues all five rows for insertion so that one save writes them.
            await context.RVUBundlingLogics.AddRangeAsync(rvuLogics);

            // Saved right away, so the rows exist even if the final save in EnsureSeedDataAsync
            // fails.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Inserts 52 states with fixed ids, names and two-letter abbreviations, but only when the
    /// States table is empty. The list is the fifty states, followed by the District of Columbia
    /// and Puerto Rico.
    /// </summary>
    public static async Task AddStatesIfNotExists(DatabaseContext context)
    {
        // Any existing row, even one that is not in the list, stops the whole insert.
        var exists = context.States.Any();
        if (!exists)
        {
            // These rows have no tenant id set, unlike the other fixed lists in this class.
            var states = new List<State>
            {
                new() { Id = Guid.Parse("a1b2c3d4-1111-2222-3333-444444444444"), Name = "Alabama", Abbreviation = "AL" },
                new() { Id = Guid.Parse("a2b3c4d5-1111-2222-3333-444444444445"), Name = "Alaska", Abbreviation = "AK" },
                new() { Id = Guid.Parse("a3b4c5d6-1111-2222-3333-444444444446"), Name = "Arizona", Abbreviation = "AZ" },
                new() { Id = Guid.Parse("a4b5c6d7-1111-2222-3333-444444444447"), Name = "Arkansas", Abbreviation = "AR" },
                new()
                    { Id = Guid.Parse("a5b6c7d8-1111-2222-3333-444444444448"), Name = "California", Abbreviation = "CA" },
                new()
                    { Id = Guid.Parse("a6b7c8d9-1111-2222-3333-444444444449"), Name = "Colorado", Abbreviation = "CO" },
                new()
                    { Id = Guid.Parse("a7b8c9d0-1111-2222-3333-444444444450"), Name = "Connecticut", Abbreviation = "CT" },
                new()
                    { Id = Guid.Parse("a8b9c0d1-1111-2222-3333-444444444451"), Name = "Delaware", Abbreviation = "DE" },
                new()
                    { Id = Guid.Parse("a9b0c1d2-1111-2222-3333-444444444452"), Name = "Florida", Abbreviation = "FL" },
                new() { Id = Guid.Parse("b0c1d2e3-1111-2222-3333-444444444453"), Name = "Georgia", Abbreviation = "GA" },
                new() { Id = Guid.Parse("b1c2d3e4-1111-2222-3333-444444444454"), Name = "Hawaii", Abbreviation = "HI" },
                new() { Id = Guid.Parse("b2c3d4e5-1111-2222-3333-444444444455"), Name = "Idaho", Abbreviation = "ID" },
                new()
                    { Id = Guid.Parse("b3c4d5e6-1111-2222-3333-444444444456"), Name = "Illinois", Abbreviation = "IL" },
                new() { Id = Guid.Parse("b4c5d6e7-1111-2222-3333-444444444457"), Name = "Indiana", Abbreviation = "IN" },
                new() { Id = Guid.Parse("b5c6d7e8-1111-2222-3333-444444444458"), Name = "Iowa", Abbreviation = "IA" },
                new() { Id = Guid.Parse("b6c7d8e9-1111-2222-3333-444444444459"), Name = "Kansas", Abbreviation = "KS" },
                new()
                    { Id = Guid.Parse("b7c8d9e0-1111-2222-3333-444444444460"), Name = "Kentucky", Abbreviation = "KY" },
                new()
                    { Id = Guid.Parse("b8c9d0e1-1111-2222-3333-444444444461"), Name = "Louisiana", Abbreviation = "LA" },
                new() { Id = Guid.Parse("b9c0d1e2-1111-2222-3333-444444444462"), Name = "Maine", Abbreviation = "ME" },
                new()
                    { Id = Guid.Parse("c0d1e2f3-1111-2222-3333-444444444463"), Name = "Maryland", Abbreviation = "MD" },
                new()
                {
                    Id = Guid.Parse("c1d2e3f4-1111-2222-3333-444444444464"), Name = "Massachusetts",
                    Abbreviation = "MA"
                },
                new()
                    { Id = Guid.Parse("c2d3e4f5-1111-2222-3333-444444444465"), Name = "Michigan", Abbreviation = "MI" },
                new()
                {
                    Id = Guid.Parse("c3d4e5f6-1111-2222-3333-444444444466"), Name = "Minnesota", Abbreviation = "MN"
                },
                new()
                {
                    Id = Guid.Parse("c4d5e6f7-1111-2222-3333-444444444467"), Name = "Mississippi",
                    Abbreviation = "MS"
                },
                new()
                    { Id = Guid.Parse("c5d6e7f8-1111-2222-3333-444444444468"), Name = "Missouri", Abbreviation = "MO" },
                new() { Id = Guid.Parse("c6d7e8f9-1111-2222-3333-444444444469"), Name = "Montana", Abbreviation = "MT" },
                new()
                {
                    Id = Guid.Parse("c7d8e9f0-1111-2222-3333-444444444470"), Name = "Nebraska", Abbreviation = "NE"
                },
                new() { Id = Guid.Parse("c8d9e0f1-1111-2222-3333-444444444471"), Name = "Nevada", Abbreviation = "NV" },
                new()
                {
                    Id = Guid.Parse("c9d0e1f2-1111-2222-3333-444444444472"), Name = "New Hampshire",
                    Abbreviation = "NH"
                },
                new()
                {
                    Id = Guid.Parse("d0e1f2a3-1111-2222-3333-444444444473"), Name = "New Jersey",
                    Abbreviation = "NJ"
                },
                new()
                    { Id = Guid.Parse("d1e2f3a4-1111-2222-3333-444444444474"), Name = "New Mexico", Abbreviation = "NM" },
                new()
                    { Id = Guid.Parse("d2e3f4a5-1111-2222-3333-444444444475"), Name = "New York", Abbreviation = "NY" },
                new()
                {
                    Id = Guid.Parse("d3e4f5a6-1111-2222-3333-444444444476"), Name = "North Carolina",
                    Abbreviation = "NC"
                },
                new()
                {
                    Id = Guid.Parse("d4e5f6a7-1111-2222-3333-444444444477"), Name = "North Dakota",
                    Abbreviation = "ND"
                },
                new() { Id = Guid.Parse("d5e6f7a8-1111-2222-3333-444444444478"), Name = "Ohio", Abbreviation = "OH" },
                new()
                    { Id = Guid.Parse("d6e7f8a9-1111-2222-3333-444444444479"), Name = "Oklahoma", Abbreviation = "OK" },
                new() { Id = Guid.Parse("d7e8f9a0-1111-2222-3333-444444444480"), Name = "Oregon", Abbreviation = "OR" },
                new()
                {
                    Id = Guid.Parse("d8e9f0a1-1111-2222-3333-444444444481"), Name = "Pennsylvania",
                    Abbreviation = "PA"
                },
                new()
                    { Id = Guid.Parse("d9e0f1a2-1111-2222-3333-444444444482"), Name = "Rhode Island", Abbreviation = "RI" },
                new()
                {
                    Id = Guid.Parse("e0f1a2b3-1111-2222-3333-444444444483"), Name = "South Carolina",
                    Abbreviation = "SC"
                },
                new()
                {
                    Id = Guid.Parse("e1f2a3b4-1111-2222-3333-444444444484"), Name = "South Dakota",
                    Abbreviation = "SD"
                },
                new()
                {
                    Id = Guid.Parse("e2f3a4b5-1111-2222-3333-444444444485"), Name = "Tennessee", Abbreviation = "TN"
                },
                new() { Id = Guid.Parse("e3f4a5b6-1111-2222-3333-444444444486"), Name = "Texas", Abbreviation = "TX" },
                new() { Id = Guid.Parse("e4f5a6b7-1111-2222-3333-444444444487"), Name = "Utah", Abbreviation = "UT" },
                new() { Id = Guid.Parse("e5f6a7b8-1111-2222-3333-444444444488"), Name = "Vermont", Abbreviation = "VT" },
                new() { Id = Guid.Parse("e6f7a8b9-1111-2222-3333-444444444489"), Name = "Virginia", Abbreviation = "VA" },
                new()
                    { Id = Guid.Parse("e7f8a9b0-1111-2222-3333-444444444490"), Name = "Washington", Abbreviation = "WA" },
                new()
                {
                    Id = Guid.Parse("e8f9a0b1-1111-2222-3333-444444444491"), Name = "West Virginia",
                    Abbreviation = "WV"
                },
                new()
                    { Id = Guid.Parse("e9f0a1b2-1111-2222-3333-444444444492"), Name = "Wisconsin", Abbreviation = "WI" },
                new() { Id = Guid.Parse("f0a1b2c3-1111-2222-3333-444444444493"), Name = "Wyoming", Abbreviation = "WY" },
                new()
                {
                    Id = Guid.Parse("f1a2b3c4-1111-2222-3333-444444444494"), Name = "Washington D.C.",
                    Abbreviation = "DC"
                },
                new()
                    { Id = Guid.Parse("f2a3b4c5-1111-2222-3333-444444444495"), Name = "Puerto Rico", Abbreviation = "PR" },
            };

            // Queues all 52 states for insertion.
            await context.States.AddRangeAsync(states);

            // Saves the states in one call. A failure here propagates to EnsureSeedDataAsync's
            // outer catch.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Reads a JSON array of TEntity from the seed folder and merges it into the table. With a key
    /// selector, rows already in the table are overwritten with the file's values when
    /// overwriteExisting is true, and the rest are added. Without a key selector, the whole file is
    /// added only to an empty table, or each entity is passed to Update. Every call in
    /// EnsureSeedDataAsync passes an Id selector and leaves overwriteExisting true, so only the
    /// keyed overwrite path runs from there. Any failure comes back as an
    /// InvalidOperationException.
    /// </summary>
    private static async Task AddEntitiesIfNotExistsAsync<TEntity>(
        DatabaseContext context,
        string fileName,
        Func<TEntity, object>? keySelector = null,
        bool overwriteExisting = true)
        where TEntity : class
    {
        // Wraps every failure, including a missing file, with the entity type and the file name.
        try
        {
            // FolderPath is computed once from the assembly's location, so the seed files must be
            // deployed beside the binaries.
            var filePath = Path.Combine(FolderPath, fileName);

            // The check turns a missing file into a clear FileNotFoundException that carries the
            // full path, and the catch below wraps it.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"The seed file '{filePath}' was not found.", fileName);
            }


            // Read as UTF-8.
            var fileContents = await File.ReadAllTextAsync(filePath, Encoding.UTF8);
            // Deserialized as a sequence of TEntity and copied into a list, so it can be
            // enumerated more than once.
            var entities = fileContents.FromJson<IEnumerable<TEntity>>()?.ToList();

            // A file that yields null or an empty array is skipped, with no query and no save.
            if (entities is null || !entities.Any()) return;

            var dbSet = context.Set<TEntity>();
            // Ignoring global query filters means rows hidden by any filter still count as
            // existing. A filtered-out row with the same key is updated rather than inserted a
            // second time.
            var query = dbSet.IgnoreQueryFilters().AsQueryable();

            // This keyed path runs for every call made by EnsureSeedDataAsync.
            if (keySelector != null)
            {
                // Loads the whole table into memory as a dictionary keyed by the selector. The
                // keys are boxed values, such as Guid Ids, so a file entity with the same Id finds
                // the stored row by value equality.
                var existingEntities = await query.AsNoTracking().ToDictionaryAsync(keySelector, e => e);
                var entitiesToAdd = new List<TEntity>();
                var entitiesToUpdate = new List<TEntity>();

                // The file's order is kept in both lists. Nothing is saved until every entity has
                // been sorted into one list or the other.
                foreach (var newItem in entities)
                {
                    // If the file repeats a key that is not in the table yet, both copies go into
                    // entitiesToAdd and the save fails for the whole file.
                    var key = keySelector(newItem);

                    // A row that exists but is found while overwriteExisting is false is neither
                    // updated nor added.
                    if (existingEntities.ContainsKey(key))
                    {
                        if (overwriteExisting)
                        {
                            // The stored copy was loaded without tracking, so it must be attached
                            // before its values can be changed.
                            var existingEntity = existingEntities[key];

                            // Attach starts the entity as Unchanged.
                            dbSet.Attach(existingEntity);
                            // SetValues copies the file entity's scalar properties onto the stored
                            // copy and marks the ones that differ as modified. Navigation
                            // properties are not copied.
                            context.Entry(existingEntity).CurrentValues.SetValues(newItem);
                            // Kept so that UpdateRange below can mark these rows as Modified.
                            entitiesToUpdate.Add(existingEntity);
                        }
                    }
                    else
                    {
                        // A key that is not in the table means a new row.
                        entitiesToAdd.Add(newItem);
                    }
                }

                if (entitiesToUpdate.Any())
                {
                    // UpdateRange marks the attached entities as Modified, so every column of a
                    // matched row is written, not only the columns that SetValues changed.
                    dbSet.UpdateRange(entitiesToUpdate);
                }

                if (entitiesToAdd.Any())
                {
                    // New rows are tracked as Added, so the save inserts them even though
                    // automatic change detection is off.
                    await dbSet.AddRangeAsync(entitiesToAdd);
                }
            }
            else
            {
                // Reached only when no key selector is passed. No call in this class does that.
                if (!overwriteExisting)
                {
                    // Without keys the rows cannot be matched, so any existing row stops the
                    // insert entirely.
                    if (await query.AnyAsync()) return;
                    // An empty table receives every entity in the file.
                    await dbSet.AddRangeAsync(entities);
                }
                else
                {
                    // Update lets EF Core choose between insert and update for each entity based
                    // on whether its key is set.
                    foreach (var entity in entities)
                    {
                        dbSet.Update(entity);
                    }
                }
            }

            // One save covers this file only. Earlier files are already saved, and the next call
            // in EnsureSeedDataAsync starts from a cleared tracker.
            try
            {
                // Saves the updates and inserts from this file.
                await context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // The rows that failed are detached, so the saves of later groups do not retry
                // them. Save failures are wrapped here, and the outer catch wraps them a second
                // time. Callers therefore see an InvalidOperationException whose inner exception
                // is also an InvalidOperationException.
                foreach (var entry in context.ChangeTracker.Entries().Where(e => e.State != EntityState.Unchanged).ToList()) entry.State = EntityState.Detached;
                // Names the entity type and the file, with the save failure as the inner
                // exception.
                throw new InvalidOperationException($"Failed to seed data for {typeof(TEntity).Name} from {fileName}", ex);
            }
        }
        catch (Exception ex)
        {
            // Wraps both the missing-file error and the save-failure wrapper from above.
            throw new InvalidOperationException($"Failed to seed data for {typeof(TEntity).Name} from {fileName}", ex);
        }
    }

    /// <summary>
    /// A public overload that takes a caller-supplied list instead of a file, and any DbContext. It
    /// adds the whole list only when the set has no rows, and it ignores the list's contents when
    /// checking.
    /// </summary>
    public static async Task AddEntitiesIfNotExistsAsync<T>(DbContext context, List<T> entities) where T : class
    {
        // Existence is checked for the whole set, not for each entity.
        var exists = await context.Set<T>().AnyAsync();
        // Nothing is changed when any row exists.
        if (!exists)
        {
            // The list is added as it is, and all of it is saved together below.
            await context.Set<T>().AddRangeAsync(entities);
            // Saves the list in one call.
            await context.SaveChangesAsync();
        }
    }
    /// <summary>
    /// Creates two active workload rules and one condition for each, but only when no workload rule
    /// exists. The configFields and configFieldValues lists must come from SeedClaimConfigFields
    /// and SeedClaimConfigurationRuleFieldValues on the same run. The detail lookups search those
    /// lists, and an empty list, which is what those methods return when their tables already had
    /// rows, leaves Find with nothing to match.
    /// </summary>
    public static async Task SeedWorkloadRulesAsync(DatabaseContext context, List<ClaimConfigurationRuleField> configFields, List<ClaimConfigurationRuleFieldValue> configFieldValues)
    {
        // Any existing rule makes the whole method do nothing, details included.
        var existingRule = context.WorkLoadManagementRules.Any();
        if (!existingRule)
        {
            // The role with this fixed id must already exist. Otherwise reading role.Id in the
            // rule below throws.
            var role = context.Roles.FirstOrDefault(x => x.Id == Guid.Parse("5DD9A762-4FC8-4DC5-B1EB-4B3E919DA27A"));

            // The first rule. Its fixed id is repeated in the first detail's
            // WorkLoadManagementRuleId.
            var rule1 = new WorkLoadManagementRule
            {
                Id = Guid.Parse("C9490D14-5810-4148-B65C-EF4277A090FB"),
                RoleId = role!.Id,
                CreatedAt = DateTime.UtcNow,
                CreatedByID = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                AppModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8"),
                IsActive = true,
                RuleName = "First Rule",
                UpdatedAt = null,
                TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
            };

            // The second rule has the same role, module and creator as the first, and differs only
            // in its id and name.
            var rule2 = new WorkLoadManagementRule
            {
                Id = Guid.Parse("9134BADF-E12D-4821-8C6B-25303B57FDC8"),
                RoleId = role!.Id,
                CreatedAt = DateTime.UtcNow,
                CreatedByID = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                AppModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8"),
                IsActive = true,
                RuleName = "Second Rule",
                UpdatedAt = null,
                TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
            };

            // Both rules are added to the context before a single save.
            context.WorkLoadManagementRules.Add(rule1);
            context.WorkLoadManagementRules.Add(rule2);
            // The details below point to the rules through their fixed ids, so the rules are saved
            // before the details are added.
            await context.SaveChangesAsync();

            // One condition for each rule. Rule one matches a Practice Division of D1, and rule
            // two matches a Payer Type of Commercial.
            var ruleDetails = new List<WorkLoadManagementRuleDetail>
            {
                new()
                {
                    // Field and value ids are found by name in the lists passed in, ignoring case.
                    // A name that is missing from the list leaves Find returning null, and reading
                    // Id then throws.
                    Id = Guid.Parse("0E6EA1A8-3CE0-403C-AF4A-C4E9B8E6B2C0"),
                    ClaimConfigurationRuleFieldId = configFields.Find(x => x.FieldName.Equals("Practice Division", StringComparison.OrdinalIgnoreCase)).Id,
                    ClaimConfigurationRuleFieldValueId = configFieldValues.Find(x => x.FieldValue.Equals("D1", StringComparison.OrdinalIgnoreCase)).Id,
                    Operation = "Equals",
                    LogicalOperator = "==",
                    DisplayOrder = 1,
                    WorkLoadManagementRuleId = Guid.Parse("C9490D14-5810-4148-B65C-EF4277A090FB"),
                    CreatedByID = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    CreatedAt = DateTime.UtcNow,
                    MinRangeValue = "",
                    MaxRangeValue = "",
                    OtherFieldValue = "",
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
                },
                new()
                {
                    Id = Guid.Parse("31898036-5650-48E4-B931-700C074D1057"),
                    ClaimConfigurationRuleFieldId = configFields.Find(x => x.FieldName.Equals("Payer Type", StringComparison.OrdinalIgnoreCase)).Id,
                    ClaimConfigurationRuleFieldValueId = configFieldValues.Find(x => x.FieldValue.Equals("Commercial", StringComparison.OrdinalIgnoreCase)).Id,
                    Operation = "Equals",
                    LogicalOperator = "==",
                    DisplayOrder = 1,
                    WorkLoadManagementRuleId = Guid.Parse("9134BADF-E12D-4821-8C6B-25303B57FDC8"),
                    CreatedByID = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    CreatedAt = DateTime.UtcNow,
                    MinRangeValue = "",
                    MaxRangeValue = "",
                    OtherFieldValue = "",
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
                }
            };

            // Both details are added together.
            await context.WorkLoadManagementRuleDetails.AddRangeAsync(ruleDetails);
            // Saves both details in one call.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Inserts four rule fields for one fixed module and tenant when the table is empty, and
    /// returns them so that their ids can be used to build field values. When any field already
    /// exists, nothing is inserted and an empty list is returned, so callers get ids only from the
    /// first run.
    /// </summary>
    public static async Task<List<ClaimConfigurationRuleField>> SeedClaimConfigFields(DatabaseContext context)
    {
        // Checks the whole table, across modules and tenants.
        var existingConfigurationFields = context.ClaimConfigurationRuleFields.Any();

        if (!existingConfigurationFields)
        {
            // Each field has a fixed id. Its FieldName is the text the later seeders search for.
            var configFields = new List<ClaimConfigurationRuleField>
            {
                new()
                {
                    Id = Guid.Parse("7F4C81DB-08EE-4B84-9476-F86455559763"),
                    FieldName = "Practice Division",
                    CreatedAt = DateTime.UtcNow,
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8"),
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    UpdatedAt = null
                },
                new()
                {
                    Id = Guid.Parse("FB7BC113-059D-4CB0-90C8-50CBCF6301D5"),
                    FieldName = "Practice Name",
                    CreatedAt = DateTime.UtcNow,
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8"),
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    UpdatedAt = null
                },
                new()
                {
                    Id = Guid.Parse("F2A48FAB-A3D6-4E90-8C9E-2716721627B8"),
                    FieldName = "Payer Type",
                    CreatedAt = DateTime.UtcNow,
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8"),
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    UpdatedAt = null
                },
                new()
                {
                    Id = Guid.Parse("5EDDD4F7-3E9E-467A-A2C2-ECF200241602"),
                    FieldName = "Patient Name",
                    CreatedAt = DateTime.UtcNow,
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8"),
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    UpdatedAt = null
                }
            };

            // Adds all four fields for the save below.
            await context.ClaimConfigurationRuleFields.AddRangeAsync(configFields);
            // Saved before returning, so the ids are present in the database when value rows that
            // refer to them are inserted.
            await context.SaveChangesAsync();

            // The same instances that were saved, with their fixed ids.
            return configFields;
        }

        // An empty result means the fields were already seeded.
        return [];
    }
    /// <summary>
    /// Inserts nine values spread over the four fields when the values table is empty, and returns
    /// them. Field ids are looked up by exact, case-sensitive name in configFields, so the list
    /// must be the one SeedClaimConfigFields returned on a first run. With an empty list, Find
    /// returns null and reading Id throws.
    /// </summary>
    public static async Task<List<ClaimConfigurationRuleFieldValue>> SeedClaimConfigurationRuleFieldValues(DatabaseContext context, List<ClaimConfigurationRuleField> configFields)
    {
        // Any existing value in any module stops the insert.
        var existingConfigurationFieldValues = context.ClaimConfigurationRuleFieldValues.Any();

        if (!existingConfigurationFieldValues)
        {
            // Practice Division gets D1 and D2, Practice Name and Patient Name get two values
            // each, and Payer Type gets three, for nine values in total.
            var configFieldValues = new List<ClaimConfigurationRuleFieldValue>
            {
                new()
                {
                    // FieldId comes from the matching field in configFields, so each value points
                    // to a field saved by the previous step.
                    Id = Guid.Parse("0882FEB1-71D8-4397-B5E4-54A62B16AE4E"),
                    FieldId = configFields.Find(x => x.FieldName.Equals("Practice Division")).Id,
                    FieldValue = "D1",
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8")
                },
                new()
                {
                    Id = Guid.Parse("4D9301B2-4957-4C75-A79D-A8D5AD9D25CC"),
                    FieldId = configFields.Find(x => x.FieldName.Equals("Practice Division")).Id,
                    FieldValue = "D2",
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8")
                },
                new()
                {
                    Id = Guid.Parse("0CBD82A9-B0CA-40B8-8B27-DAE0A68470B4"),
                    FieldId = configFields.Find(x => x.FieldName.Equals("Practice Name")).Id,
                    FieldValue = "Practice name 1",
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8")
                },
                new()
                {
                    Id = Guid.Parse("48D816D0-61A7-44C9-BA15-FCFF14F6A0A9"),
                    FieldId = configFields.Find(x => x.FieldName.Equals("Practice Name")).Id,
                    FieldValue = "Practice name 10",
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8")
                },

                new()
                {
                    Id = Guid.Parse("A25FCBE1-C57E-438A-AA79-ED91C7A76229"),
                    FieldId = configFields.Find(x => x.FieldName.Equals("Patient Name")).Id,
                    FieldValue = "John Doe",
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8")
                },
                new()
                {
                    Id = Guid.Parse("75753FCA-7643-4B4D-997F-D2A79A1D7A42"),
                    FieldId = configFields.Find(x => x.FieldName.Equals("Patient Name")).Id,
                    FieldValue = "Rose Velt",
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8")
                },
                new()
                {
                    Id = Guid.Parse("78A69361-C9F6-4B31-840D-F83AF32F37D8"),
                    FieldId = configFields.Find(x => x.FieldName.Equals("Payer Type")).Id,
                    FieldValue = "Commercial",
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8")
                },
                new()
                {
                    Id = Guid.Parse("837A0394-F39F-4427-8F61-0C2C0CC86604"),
                    FieldId = configFields.Find(x => x.FieldName.Equals("Payer Type")).Id,
                    FieldValue = "MVA",
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8")
                },
                new()
                {
                    Id = Guid.Parse("3CBF0C44-D802-4028-838C-674AB7954A70"),
                    FieldId = configFields.Find(x => x.FieldName.Equals("Payer Type")).Id,
                    FieldValue = "WC",
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = Guid.Parse("4AC66428-4030-4065-9C4A-D2F6BC66F5A8"),
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                    ModuleId = Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8")
                }
            };

            // Queues the nine values.
            await context.ClaimConfigurationRuleFieldValues.AddRangeAsync(configFieldValues);
            // Saved before returning, so SeedWorkloadRulesAsync can refer to these ids.
            await context.SaveChangesAsync();

            // Returned so that the workload rule details can look up D1 and Commercial.
            return configFieldValues;
        }

        // An empty result tells the caller that values already existed.
        return [];
    }
    /// <summary>
    /// Inserts seven placeholder tokens for the fixed tenant, each paired with a ResolutionProperty
    /// name, but only when the Placeholders table has no rows.
    /// </summary>
    public static async Task SeedPlaceholders(DatabaseContext context)
    {
        // Checks the whole table, so one existing placeholder of any tenant stops the insert.
        var existingPlaceholders = context.Placeholders.Any();
        if (!existingPlaceholders)
        {
            // Each Name is an @-prefixed token, and each ResolutionProperty holds the property
            // name written beside it in PascalCase.
            var placeholders = new List<Placeholder>()
            {
                new()
                {
                    // Fixed ids keep the placeholder keys identical in every database seeded this
                    // way.
                    Id = Guid.Parse("1CB0B0D9-0CC0-4EC3-98D8-91DF2D8900FD"),
                    Name = "@patient_name",
                    ResolutionProperty = "PatientName",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
                },
                new()
                {
                    Id = Guid.Parse("E44037D3-BCBA-4473-859F-72CAF9B49604"),
                    Name = "@date_of_service",
                    ResolutionProperty = "DateOfService",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
                },
                new()
                {
                    Id = Guid.Parse("08A60C02-DA8E-4C8D-949B-DF97AD0D1936"),
                    Name = "@practice_name",
                    ResolutionProperty = "PracticeName",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
                },
                new()
                {
                    Id = Guid.Parse("A5656584-909B-41E2-B648-95CCEFEC5EF3"),
                    Name = "@rendering_provider",
                    ResolutionProperty = "RenderingProvider",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
                },
                new()
                {
                    Id = Guid.Parse("D020A2B3-4A02-4827-BB91-B58DDD885B9C"),
                    Name = "@servicing_provider",
                    ResolutionProperty = "ServicingProvider",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
                },
                new()
                {
                    Id = Guid.Parse("673F02CB-F2A3-4A53-9B41-19B4A16F5B9C"),
                    Name = "@referring_provider",
                    ResolutionProperty = "ReferringProvider",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
                },
                new()
                {
                    Id = Guid.Parse("7A2CE2D4-1791-4F56-BDD0-B009C47F7E2C"),
                    Name = "@payer_type",
                    ResolutionProperty = "PayerType",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A")
                }
            };

            // Queues all seven placeholders.
            await context.Placeholders.AddRangeAsync(placeholders);
            // Saved here, so EnsureSeedDataAsync's later steps do not depend on it.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Adds a Payer Type field and two values to a second fixed module. It skips only when that
    /// module already has both a field and a field value. When either one is missing, it runs and
    /// inserts the field and both values again under their fixed ids.
    /// </summary>
    public static async Task SeedPayerTypes(DatabaseContext context)
    {
        // Both checks are filtered to the same module id and combined with a logical AND.
        var ExistingPayerTypeFields = context.ClaimConfigurationRuleFields.Any(x => x.ModuleId.Equals(Guid.Parse("C8B24B21-4116-48D7-AFA6-9E9E086A78B7"))) &&
            context.ClaimConfigurationRuleFieldValues.Any(x => x.ModuleId.Equals(Guid.Parse("C8B24B21-4116-48D7-AFA6-9E9E086A78B7")));
        if (!ExistingPayerTypeFields)
        {
            // The field is built first because both values copy its Id into FieldId.
            var claimconfigfield = new ClaimConfigurationRuleField
            {
                Id = Guid.Parse("DC994416-8551-4E84-93B8-E8E9A7048109"),
                FieldName = "Payer Type",
                CreatedAt = DateTime.UtcNow,
                ModuleId = Guid.Parse("C8B24B21-4116-48D7-AFA6-9E9E086A78B7"),
                TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                UpdatedAt = null
            };
            // Queues the field.
            await context.ClaimConfigurationRuleFields.AddAsync(claimconfigfield);
            // The field is saved before the values are created, so the values' FieldId refers to a
            // stored row.
            await context.SaveChangesAsync();
            // Two values, Arbitration and Litigation, under the new field and module.
            var claimconfigvalues = new List<ClaimConfigurationRuleFieldValue>
            {
                new()
                {
                    // The fixed id is written as it stands. The FieldId links the value to the
                    // field saved above.
                    Id = Guid.Parse("1CB0B0D9-0CC0-4EC3-98D8-91DF2D8900FD"),
                    FieldValue = "Arbitration",
                    ModuleId = Guid.Parse("C8B24B21-4116-48D7-AFA6-9E9E086A78B7"),
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    FieldId = claimconfigfield.Id,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                },
                new()
                {
                    Id = Guid.Parse("65DE2D91-1E56-47B7-B083-A05DB65C8F46"),
                    FieldValue = "Litigation",
                    ModuleId = Guid.Parse("C8B24B21-4116-48D7-AFA6-9E9E086A78B7"),
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    FieldId = claimconfigfield.Id,
                    TenantId = Guid.Parse("5DD9A417-4FC8-4DC5-B1EB-4B3E919DA27A"),
                },
            };
            // Queues both values.
            await context.ClaimConfigurationRuleFieldValues.AddRangeAsync(claimconfigvalues);
            // Saves the two values in one call.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// The directory of the assembly that holds this class. Path.GetDirectoryName can return null,
    /// which is why the next line uses the null-forgiving operator.
    /// </summary>
    private static readonly string RootFolderPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    /// <summary>
    /// Must stay below RootFolderPath, because static field initializers run in textual order and
    /// this line reads RootFolderPath.
    /// </summary>
    private static readonly string FolderPath = Path.Combine(RootFolderPath!, SeedFolderName);
}
