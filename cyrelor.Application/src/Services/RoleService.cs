/*
 * Manages the tenant's roles, the RoleAppModule links that tie a role to app modules, and the
 * PerDayCapacity rows that hold one capacity per role and module. Create and update validate the
 * request and check every module id within the tenant before writing the role, its links and its
 * capacities. CreateRole rereads the result through GetRoleById. The list methods share
 * ListedRoles, which applies the tenant filter, hides the Admin role and orders by name, and
 * ToResponse maps each role for the reply. Deleting a role only sets IsDeleted flags, while
 * updating it removes links outright and reconciles the capacity rows.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Role;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.Role;
using cyrelor.Domain.Entities.BackgroundJob;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    /// <summary>
    /// Roles of the current tenant with their app modules and per-day claim capacity. Lists hide
    /// the Admin role, as the user lists do.
    /// </summary>
    public class RoleService : IRoleService, IAppService
    {
        /// <summary>
        /// A role with this id is hidden from every list whatever its name, and a role named admin
        /// is hidden whatever its id.
        /// </summary>
        private static readonly Guid AdminRoleId = Guid.Parse("5DD9A762-4FC8-4DC5-B1EB-4B3E919DA27A");

        private readonly DatabaseContext _context;
        private readonly ICurrentUserProvider _currentUser;
        private readonly ITenantProvider _tenantProvider;

        public RoleService(DatabaseContext context, ICurrentUserProvider currentUser, ITenantProvider tenantProvider)
        {
            _context = context;
            _currentUser = currentUser;
            _tenantProvider = tenantProvider;
        }

        /// <summary>
        /// Creates the role with one RoleAppModule row and one PerDayCapacity row per assigned
        /// module. AssignedPayerTypeIds has no role link to be stored in.
        /// </summary>
        public async Task<ApiResult<RoleResponse>> CreateRole(CreateRoleRequest request)
        {
            try
            {
                // Validation and the user and module checks all run before anything is added, so a
                // rejected request leaves the context unchanged.
                await request.ValidateAsync();
                if (!request.IsValid)
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                }

                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users.Where(u => u.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                // Every listed id is checked, duplicates included. The first id not found in the
                // tenant returns a conflict.
                foreach (var item in request.AssignedModuleIds)
                {
                    var moduleFound = await _context.AppModules.Where(m => m.Id == item).FilterByTenant(_tenantProvider).AnyAsync();
                    if (!moduleFound) { return ApiResult.ResponseConflict($"No Module Found against module id {item}"); }
                }

                // The tenant comes from the creating user. PerDayClaimCapcacity may stay null on
                // the role, while its capacity rows get 0 in that case.
                var role = new Role()
                {
                    Name = request.Name,
                    CreatedById = user.Id,
                    TenantId = user.TenantId,
                    PerDayClaimCapcacity = request.PerDayClaimCapacity
                };
                _context.Roles.Add(role);
                // Distinct gives one link per module even when an id is repeated, since a link's
                // key can be stored once. The links and capacities read role.Id and role.TenantId
                // before any save, so they rely on those being set on the new Role object.
                _context.RoleAppModules.AddRange(request.AssignedModuleIds.Distinct()
                    .Select(id => new RoleAppModule() { RoleId = role.Id, AppModuleId = id, TenantId = role.TenantId }));
                _context.PerDayCapacities.AddRange(NewCapacities(role, request.AssignedModuleIds.Distinct(), user.Id));
                await _context.SaveChangesAsync();

                // Rereading loads each link's AppModule, so the reply carries module titles. Any
                // failure of that read is returned as is.
                return await GetRoleById(role.Id);
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// The same filtering and ordering as every list, through ListedRoles.
        /// </summary>
        public async Task<ApiResult<ICollection<RoleResponse>>> GetRoles()
        {
            try
            {
                var roles = await ListedRoles().ToListAsync();
                return ApiResult.ResponseSuccess<ICollection<RoleResponse>>(roles.Select(ToResponse).ToList());
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        public async Task<ApiResult<ICollection<RoleResponse>>> GetRolesByModuleId(Guid moduleId)
        {
            try
            {
                // Keeps only roles that have a link to the given module.
                var roles = await ListedRoles()
                    .Where(r => r.AssignedRoleAppModules.Any(ra => ra.AppModuleId == moduleId))
                    .ToListAsync();
                return ApiResult.ResponseSuccess<ICollection<RoleResponse>>(roles.Select(ToResponse).ToList());
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// The parameterless form includes roles that stand in an approval chain.
        /// </summary>
        public Task<ApiResult<ICollection<RoleResponseForDDL>>> GetRolesForDDL() => GetRolesForDDL(true);

        /// <summary>
        /// Without includePendingApprovalRoles, roles that already stand in an approval chain (as
        /// the role whose work is approved) are left out.
        /// </summary>
        public async Task<ApiResult<ICollection<RoleResponseForDDL>>> GetRolesForDDL(bool includePendingApprovalRoles)
        {
            try
            {
                var query = ListedRoles();
                if (!includePendingApprovalRoles)
                {
                    // approvalRoleIds is a query that is not run on its own. Contains folds it
                    // into the role query as a subquery, so only one round trip is made.
                    var approvalRoleIds = _context.ApprovalManagements.FilterByTenant(_tenantProvider).Select(a => a.RoleId);
                    query = query.Where(r => !approvalRoleIds.Contains(r.Id));
                }
                // Only Id and Name are selected. Entity Framework ignores the Includes of
                // ListedRoles when the query is projected like this.
                var list = await query.Select(r => new { r.Id, r.Name }).ToListAsync();
                return ApiResult.ResponseSuccess<ICollection<RoleResponseForDDL>>(
                    list.Select(r => new RoleResponseForDDL(r.Id, r.Name)).ToList());
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        public async Task<ApiResult<RoleResponse>> GetRoleById(Guid id)
        {
            try
            {
                // AppModule is loaded with each link so ToResponse can list module names.
                var role = await _context.Roles.Where(r => r.Id == id)
                    .Include(r => r.AssignedRoleAppModules).ThenInclude(ra => ra.AppModule)
                    .FilterByTenant(_tenantProvider)
                    .FirstOrDefaultAsync();
                if (role == null)
                    return ApiResult.ResponseNotFound("No Role found with given Id");

                return ApiResult.ResponseSuccess(ToResponse(role));
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Soft-deletes the role, its module links and capacities; refused while users still hold
        /// the role.
        /// </summary>
        public async Task<ApiResult> DeleteRole(Guid roleID)
        {
            try
            {
                var role = await _context.Roles.Where(r => r.Id == roleID)
                    .Include(r => r.AssignedRoleAppModules)
                    .FilterByTenant(_tenantProvider)
                    .FirstOrDefaultAsync();
                if (role == null)
                    return ApiResult.ResponseNotFound("No Role found with given Id");

                // The user check matches on the role id alone.
                if (await _context.Users.AnyAsync(u => u.RoleId == roleID))
                    return ApiResult.ResponseConflict("This role is assigned to users and can not be deleted.");

                role.IsDeleted = true;
                // Links are flagged here rather than removed, unlike in UpdateRole.
                foreach (var item in role.AssignedRoleAppModules)
                {
                    item.IsDeleted = true;
                }
                // Capacity rows are found by role id and flagged within the same save as the role.
                foreach (var item in await _context.PerDayCapacities.Where(p => p.RoleId == roleID).ToListAsync())
                {
                    item.IsDeleted = true;
                }
                await _context.SaveChangesAsync();

                return ApiResult.ResponseSuccess("Role Deleted Successfully");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Renames the role, sets its capacity and replaces its module links. The old links are
        /// removed, not flagged, since a link's key (role, module, tenant) can be stored once. The
        /// capacity rows of kept modules take the new capacity, those of dropped modules are
        /// flagged deleted and new modules get one.
        /// </summary>
        public async Task<ApiResult> UpdateRole(UpdateRoleRequest request)
        {
            try
            {
                await request.ValidateAsync();
                if (!request.IsValid)
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                }

                var role = await _context.Roles.Where(r => r.Id == request.Id)
                    .Include(r => r.AssignedRoleAppModules)
                    .FilterByTenant(_tenantProvider)
                    .FirstOrDefaultAsync();
                if (role == null)
                    return ApiResult.ResponseNotFound("No Role found with given Id");

                // Any unknown module id ends the call before the role is touched.
                foreach (var item in request.AssignedModuleIds)
                {
                    var moduleFound = await _context.AppModules.Where(m => m.Id == item).FilterByTenant(_tenantProvider).AnyAsync();
                    if (!moduleFound) { return ApiResult.ResponseConflict($"No Module Found against module id {item}"); }
                }

                role.Name = request.Name;
                role.PerDayClaimCapcacity = request.PerDayClaimCapacity;
                // ToResponse shows CreatedAt while UpdatedAt is null, so setting it here makes the
                // update visible in the reply.
                role.UpdatedAt = DateTime.UtcNow;
                _context.RoleAppModules.RemoveRange(role.AssignedRoleAppModules);
                // Example: the role had modules A and B, and the request sends B and C. Row A is
                // flagged deleted, row B takes the new capacity and stays undeleted, and the
                // second save adds links B and C plus a new capacity row for C.
                var capacities = await _context.PerDayCapacities.Where(p => p.RoleId == role.Id).ToListAsync();
                foreach (var item in capacities)
                {
                    // A null capacity is stored as 0.
                    item.Capacity = role.PerDayClaimCapcacity ?? 0;
                    item.IsDeleted = !request.AssignedModuleIds.Contains(item.AppModuleId);
                }
                // The first save commits the link removals and capacity changes before new links
                // are added that may share keys with removed ones.
                await _context.SaveChangesAsync();

                _context.RoleAppModules.AddRange(request.AssignedModuleIds.Distinct()
                    .Select(id => new RoleAppModule() { RoleId = role.Id, AppModuleId = id, TenantId = role.TenantId }));
                // Only modules without a loaded capacity row get a new one. NewCapacities builds
                // its list at once, so the filter against capacities is run a single time. The
                // current session's user is recorded as the creator.
                _context.PerDayCapacities.AddRange(NewCapacities(role,
                    request.AssignedModuleIds.Distinct().Where(id => !capacities.Any(c => c.AppModuleId == id)), _currentUser.GetCurrentUser().Id));
                await _context.SaveChangesAsync();

                return ApiResult.ResponseSuccess("Role Updated Successfully");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        #region non-public-members

        /// <summary>
        /// The tenant's roles without the Admin role (by name or the seeded id), with their modules.
        /// </summary>
        private IQueryable<Role> ListedRoles() =>
            _context.Roles
                .Where(r => r.Id != AdminRoleId && r.Name.ToLower() != "admin")
                .Include(r => r.AssignedRoleAppModules).ThenInclude(ra => ra.AppModule)
                .FilterByTenant(_tenantProvider)
                .OrderBy(r => r.Name);

        /// <summary>
        /// The role's daily claim capacity in each of these modules, which claim assignment reads.
        /// </summary>
        private static IEnumerable<PerDayCapacity> NewCapacities(Role role, IEnumerable<Guid> moduleIds, Guid userId) =>
            moduleIds.Select(id => new PerDayCapacity() { RoleId = role.Id, AppModuleId = id, Capacity = role.PerDayClaimCapcacity ?? 0, CreatedById = userId, TenantId = role.TenantId }).ToList();

        /// <summary>
        /// A missing CreatedById becomes Guid.Empty and a missing UpdatedAt falls back to
        /// CreatedAt. Links whose AppModule was not loaded are left out of the module list.
        /// </summary>
        private static RoleResponse ToResponse(Role role) =>
            new RoleResponse(
                role.Id,
                role.Name,
                role.CreatedById ?? Guid.Empty,
                role.CreatedAt,
                role.UpdatedAt ?? role.CreatedAt,
                role.PerDayClaimCapcacity,
                role.AssignedRoleAppModules
                    .Where(ra => ra.AppModule != null)
                    .Select(ra => new AssignedModule { Id = ra.AppModule!.Id, Name = ra.AppModule.Title })
                    .ToArray());

        #endregion
    }
}
