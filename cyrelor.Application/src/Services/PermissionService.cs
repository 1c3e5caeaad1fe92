/*
 * Reads and writes a role's permission rows for the current tenant. Every lookup resolves the
 * signed-in user, the role and the module through FilterByTenant, so rows of another tenant count
 * as missing. SavePermissions validates the whole batch, creates or updates one row per item and
 * then saves once. GetPermissionsByRole loads one main module's rows through the repository and
 * regroups them per sub-module; ProfileService calls it once per main module. Exceptions are
 * caught in both methods and returned as a server error ApiResult instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Permission;
using cyrelor.Application.Responses.Permission;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;
using Permission = cyrelor.Domain.Entities.RolePermissionAggregate.Permission;

namespace cyrelor.Application.Services
{
    /// <summary>
    /// A role's permissions on the app modules of the current tenant. Each permission row belongs
    /// to the most specific module of its view model, the sub-module item.
    /// </summary>
    public class PermissionService : IPermissionService, IAppService
    {
        private readonly DatabaseContext _context;
        private readonly IPermissionRepository _permissionRepository;
        private readonly ICurrentUserProvider _currentUser;
        private readonly ITenantProvider _tenantProvider;

        public PermissionService(DatabaseContext context, IPermissionRepository permissionRepository, ICurrentUserProvider currentUser, ITenantProvider tenantProvider)
        {
            _context = context;
            _permissionRepository = permissionRepository;
            _currentUser = currentUser;
            _tenantProvider = tenantProvider;
        }

        /// <summary>
        /// Adds the rows whose Id is empty and overwrites the flags of the others.
        /// </summary>
        public async Task<ApiResult> SavePermissions(PermissionsRequest request)
        {
            try
            {
                await request.ValidateAsync();
                // After ValidateAsync, the errors of every invalid item are pooled into one
                // bad-request reply. A batch with even one bad row is therefore rejected before
                // any database work.
                var errors = request.permissions.Where(p => !p.IsValid).SelectMany(p => p.ValidationResult.Errors).ToList();
                if (errors.Any())
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(errors));
                }

                var userInfo = _currentUser.GetCurrentUser();
                // The session's user must exist in this tenant. Otherwise the call answers
                // unauthorized before any item is looked at.
                var user = await _context.Users.Where(u => u.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                foreach (var item in request.permissions)
                {
                    // Each item's role and module must exist in the tenant, and the first miss
                    // ends the call with a conflict. The only save comes after the loop, so rows
                    // added or changed for earlier items are not saved by this call.
                    var roleFound = await _context.Roles.Where(r => r.Id == item.RoleId).FilterByTenant(_tenantProvider).AnyAsync();
                    if (!roleFound) { return ApiResult.ResponseConflict($"No Role Found against role id {item.RoleId}"); }
                    var moduleFound = await _context.AppModules.Where(m => m.Id == item.SubModuleItemId).FilterByTenant(_tenantProvider).AnyAsync();
                    if (!moduleFound) { return ApiResult.ResponseConflict($"No Module Found against module id {item.SubModuleItemId}"); }

                    Permission permission;
                    // An empty Id marks a new row. For example, {Id: empty, RoleId R,
                    // SubModuleItemId I} adds a Permission for R on I. A non-empty Id must match
                    // an existing row of the tenant, or the call returns not found.
                    if (item.Id == Guid.Empty)
                    {
                        permission = new Permission() { RoleId = item.RoleId, AppModuleId = item.SubModuleItemId };
                        _permissionRepository.Add(permission);
                    }
                    else
                    {
                        permission = await _context.Permissions.Where(p => p.Id == item.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                        if (permission == null) { return ApiResult.ResponseNotFound($"No Permission Found against id {item.Id}"); }
                    }
                    // The five flags and VisibilityLevel are copied the same way for new and
                    // loaded rows. An update therefore overwrites all six values, not only those
                    // the client changed.
                    permission.IsView = item.IsView;
                    permission.IsCreate = item.IsCreate;
                    permission.IsUpdate = item.IsUpdate;
                    permission.IsDelete = item.IsDelete;
                    permission.IsImport = item.IsImport;
                    permission.VisibilityLevel = item.VisibilityLevel;
                }
                // One save covers every item of the batch.
                await _context.SaveChangesAsync();

                return ApiResult.ResponseSuccess("Permissions saved successfully!");
            }
            catch (Exception e)
            {
                // The inner exception's message, such as a database error wrapped by Entity
                // Framework, is returned when there is one; otherwise the outer message is used.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// The role's permissions inside one main module, one group per sub-module. A permission on
        /// a sub-module itself is its own item.
        /// </summary>
        public async Task<ApiResult<List<PermissionsBySubModule>>> GetPermissionsByRole(PermissionsByRoleRequest request)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users.Where(u => u.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                var roleFound = await _context.Roles.Where(r => r.Id == request.roleId).FilterByTenant(_tenantProvider).AnyAsync();
                if (!roleFound)
                    return ApiResult.ResponseNotFound("No Role found with given Id");

                // An empty result becomes not found. GetProfile reads that as a failed call and
                // leaves the main module out of the profile.
                var permissions = await _permissionRepository.GetPermissionsByRole(request.mainModuleId, request.roleId);
                if (!permissions.Any())
                    return ApiResult.ResponseNotFound("No Permissions found!");

                var list = permissions
                    .GroupBy(p => p.AppModule.ParentId == request.mainModuleId ? p.AppModule : p.AppModule.ParentModule!)
                    .Select(group => new PermissionsBySubModule
                    {
                        ModuleName = group.Key.Title,
                        Permissions = group.Select(p => new PermissionByRole
                        {
                            Id = p.Id,
                            MainModuleId = request.mainModuleId,
                            SubModuleId = group.Key.Id,
                            SubModuleItemId = p.AppModuleId,
                            RoleId = p.RoleId,
                            IsView = p.IsView,
                            VisibilityLevel = p.VisibilityLevel,
                            IsCreate = p.IsCreate,
                            IsUpdate = p.IsUpdate,
                            IsDelete = p.IsDelete,
                            IsImport = p.IsImport,
                            IsTab = p.AppModule.IsTab,
                            IsClaimRelated = p.AppModule.IsClaimRelated,
                            SubModuleItemName = p.AppModule.Title,
                            SubModuleName = group.Key.Title
                        }).ToList()
                    }).ToList();

                return ApiResult.ResponseSuccess(list);
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }
    }
}
