/*
 * Works out how much data a user's role may see for a module. GetVisibilityAsync loads the user
 * under the tenant filter, together with the role and its permissions. A role named "admin"
 * returns All at once. Otherwise the method picks one permission of that role, either by an exact
 * sub-module id or by module title, payer type and the main module that GetMainModule finds. It
 * returns that permission's level, or None when the user or the permission is not found.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums.RolePermission;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace cyrelor.Infrastructure.Extensions
{

    public class VisibilityLevelService : IVisibilityLevelService, IAppService
    {
        private readonly DatabaseContext _dbContext;
        private readonly ITenantProvider _tenantProvider;
        public VisibilityLevelService(DatabaseContext _dbContext, ITenantProvider _tenantProvider)
        {
            this._dbContext = _dbContext;
            this._tenantProvider = _tenantProvider;
        }
        public async Task<PermissionVisibilityLevel> GetVisibilityAsync(
    Guid userId,
    string visibilityFor = "",
    Guid? appModuleId = null, // Main modules only
    Guid? payerTypeId = null,
    Guid? specificSubModuleId = null)
        {
            var user = await _dbContext.Users
                .Include(x => x.Role)
                        .ThenInclude(r => r.Permissions)
                        .ThenInclude(p => p.AppModule)
                .AsNoTracking()
                .FilterByTenant(_tenantProvider)
                .FirstOrDefaultAsync(x => x.Id == userId);

            // ToLower makes the check case-insensitive, so "Admin" and "ADMIN" also get All.
            if (user != null && user.Role.Name.ToLower() == "admin")
                return PermissionVisibilityLevel.All;

            if (user != null)
            {
                Permission permission = new Permission();

                // A non-empty sub-module id takes precedence, and then visibilityFor, appModuleId
                // and payerTypeId are ignored.
                if (specificSubModuleId.HasValue && specificSubModuleId != Guid.Empty)
                {
                    permission = _dbContext.Permissions
                        .Include(x => x.AppModule)
                    .Where(x => x.RoleId == user.RoleId && x.AppModuleId == specificSubModuleId)
                    .AsEnumerable()
                    .FirstOrDefault();
                }
                else
                {
                    // All modules are loaded without tracking, so GetMainModule can walk parent
                    // ids in memory when a module's parent navigation is not loaded.
                    var allModules = await _dbContext.AppModules.AsNoTracking().ToListAsync();

                    // An empty visibilityFor or a null payerTypeId turns that filter off. The
                    // main-module test calls a C# method, so it runs on the client after
                    // AsEnumerable, and the first permission that passes wins.
                    permission = _dbContext.Permissions.Include(x => x.AppModule)
                        .Where(x => x.RoleId == user.RoleId ).Where(p => string.IsNullOrEmpty(visibilityFor) || p.AppModule.Title == visibilityFor)
                        .Where(p =>
                        (payerTypeId == null || p.AppModule.PayerTypeId == payerTypeId))
                            .AsEnumerable().FirstOrDefault(p => appModuleId == null
                                        || (GetMainModule(p.AppModule, allModules) is AppModule m
                                            && m.Id == appModuleId));
                }


                if (permission != null)
                    return permission.VisibilityLevel;
                return PermissionVisibilityLevel.None;

            }
            else
                return PermissionVisibilityLevel.None;
        }
        /// <summary>
        /// Climbs to the main ancestor through the loaded ParentModule chain when present, and
        /// otherwise through ParentId lookups in allModules.
        /// </summary>
        public AppModule? GetMainModule(AppModule module, ICollection<AppModule>? allModules = null)
        {
            if (module.IsMainModule) return module;

            if (module.ParentModule is not null)
                return GetMainModule(module.ParentModule, allModules);

            // Fallback: manually find the parent
            if (allModules != null)
            {
                while (module != null && !module.IsMainModule && module.ParentId is not null && module.ParentId != Guid.Empty)
                {
                    module = allModules.FirstOrDefault(m => m.Id == module.ParentId);
                }

                // Example: module A has ParentId B, and B is a main module, so the loop steps to B
                // and returns it. If the walk reaches a non-main root or a parent id not in the
                // list, it returns null.
                return module?.IsMainModule == true ? module : null;
            }

            return null;
        }
    }
}
