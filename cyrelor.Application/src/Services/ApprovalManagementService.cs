/*
 * Manages approval rules for application modules, where each rule ties a module to a list of
 * approver roles and a supervisor role. Every public method first confirms that the current user
 * exists within the tenant. Saving then checks that each supervisor role holds an update
 * permission reaching the target module, validates every item, maps the items to DTOs and hands
 * them to the repository. Reading loads the tenant's rows for one module and groups them by
 * supervisor role, and deleting goes through the repository. Failures come back as ApiResult
 * values instead of thrown exceptions.
 */
using cyrelor.Application.Interfaces.Admin;
using cyrelor.Application.Requests.Role;
using cyrelor.Application.Responses.ApprovalManagement;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;
using Microsoft.EntityFrameworkCore;

namespace cyrelor.Application.Services
{
    public class ApprovalManagementService : IApprovalManagementService, IAppService
    {
        /// <summary>
        /// Used directly for lookups of users, modules, permissions, roles and approval rows, while
        /// saving and deleting go through _repository.
        /// </summary>
        private readonly DatabaseContext _context;
        private readonly ICurrentUserProvider _currentUser;
        private readonly ITenantProvider _tenantProvider;
        private readonly IApprovalManagementRepository _repository;

        public ApprovalManagementService(DatabaseContext context, ICurrentUserProvider currentUser,
            ITenantProvider tenantProvider,
            IApprovalManagementRepository repository)
        {
            _context = context;
            _currentUser = currentUser;
            _tenantProvider = tenantProvider;
            _repository = repository;
        }

        /// <summary>
        /// Follows the ParentId chain upward until it reaches a module flagged as main. For
        /// example, with C under B under main module A, a call with C's id queries C, then B, then
        /// A, and returns A's id. A null id, or a module that is missing or deleted at any step,
        /// gives null. Each step runs its own synchronous query.
        /// </summary>
        private Guid? GetMainModuleId(Guid? moduleId)
        {
            if (!moduleId.HasValue) return null;

            var module = _context.AppModules
                .Where(m => m.Id == moduleId && !m.IsDeleted)
                .Select(m => new { m.Id, m.ParentId, m.IsMainModule })
                .FirstOrDefault();

            if (module == null) return null;

            if (module.IsMainModule)
            {
                return module.Id;
            }

            return GetMainModuleId(module.ParentId);
        }

        /// <summary>
        /// Returns the name of the first supervisor role that lacks a matching update permission,
        /// or an empty string, which the caller treats as passing. A null request or an empty list
        /// also yields an empty string.
        /// </summary>
        private async Task<string> IsUpdatePermissionExists(CreateApprovalManagementRequestList request)
        {

            if (request != null && request.ApprovalManagementList != null && request.ApprovalManagementList.Any())
            {
                foreach (var approvalRequest in request.ApprovalManagementList)
                {
                    // An empty supervisor id ends the whole check with an empty string, so items
                    // after it are not examined.
                    if (approvalRequest.SupervisorRoleId == Guid.Empty) return "";

                    // The permissions are materialised with ToList because GetMainModuleId runs
                    // its own queries and cannot be translated to SQL. A permission matches only
                    // when its module's main ancestor equals the item's AppModuleId, so
                    // AppModuleId is compared as a main-module id.
                    var permissionExists = _context.Permissions
                            .Where(x => x.RoleId == approvalRequest.SupervisorRoleId && x.IsUpdate == true && x.IsDeleted == false)
                            .FilterByTenant(_tenantProvider)
                            .ToList()
                            .FirstOrDefault(x => GetMainModuleId(x.AppModuleId) == approvalRequest.AppModuleId);

                    if (permissionExists == null)
                    {
                        // If the role row is missing, this yields an empty string, which the
                        // caller reads as no problem.
                        return _context.Roles.Where(x => x.Id == approvalRequest.SupervisorRoleId).FirstOrDefault()?.Name ?? string.Empty;
                    }
                }
            }
            return "";
        }
        public async Task<ApiResult> SaveApprovalManagement(CreateApprovalManagementRequestList request)
        {
            try
            {
                // The session's user id is re-checked against the tenant-filtered Users table. The
                // request is rejected if that user does not belong to the current tenant.
                var userInfo = _currentUser.GetCurrentUser();

                var user = await _context.Users.FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();

                if (user == null)
                {
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }

                // The permission check runs before validation, so an item that would fail
                // validation can still produce the permission message first.
                var update_res = await IsUpdatePermissionExists(request);
                if (!string.IsNullOrEmpty(update_res))
                {
                    return ApiResult.ResponseBadRequest("Please assign the pending approval update permission to this " + update_res + " first!");
                }
                // Every item is validated before anything is saved. The first invalid item returns
                // its errors and nothing is written.
                foreach (var approvalManagement in request.ApprovalManagementList)
                {
                    await approvalManagement.ValidateAsync();

                    if (!approvalManagement.IsValid)
                    {
                        return ApiResult.ResponseBadRequest(new ErrorList(approvalManagement.ValidationResult.Errors));
                    }
                }
                // Each DTO records the verified user's id as its creator.
                List<ApprovalManagementDto> lst = new List<ApprovalManagementDto>();
                foreach (var item in request.ApprovalManagementList)
                {
                    lst.Add(new ApprovalManagementDto
                    {
                        AppModuleId = item.AppModuleId,
                        RoleIdList = item.RoleIdList,
                        SupervisorRoleId = item.SupervisorRoleId,
                        CreatedById = user.Id
                    });
                }
                var result = await _repository.SaveApprovalManagement(lst);

                // A zero result from the repository is reported as not found rather than as a
                // server error.
                if (result == 0)
                {
                    return ApiResult.ResponseNotFound("Unable to save approval Management.");
                }

                return ApiResult.ResponseSuccess("Approval Management Saved Successfully.");
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred because it usually carries the
                // database error that a wrapper exception hides.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// Returns one response per distinct supervisor role configured for the module. Each
        /// response lists the approver roles under that supervisor.
        /// </summary>
        public async Task<ApiResult<List<ApprovalManagementResponse>>> GetApprovalManagementByModule(Guid moduleId)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                var user = await _context.Users.FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();

                if (user == null)
                {
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }

                // Role is included so that approval.Role.Name is available when the approver list
                // is built below.
                var result = await _context.ApprovalManagements.Include(p => p.Role)
                   .FilterByTenant(_tenantProvider)
                   .Where(p => p.AppModuleId == moduleId).ToListAsync();

                var lst = new List<ApprovalManagementResponse>();

                if (result.Any())
                {
                    // For example, the rows (R1, S1), (R2, S1) and (R3, S2) give two responses: S1
                    // with roles [R1, R2], and S2 with [R3].
                    var supervisorRoleList = result.Select(p => p.SupervisorRoleId).Distinct().ToList();

                    if (supervisorRoleList.Any())
                    {
                        List<Role> roles = new List<Role>();
                        foreach (var supervisorId in supervisorRoleList)
                        {
                            // Each supervisor id comes from result, so this filter always finds at
                            // least one row.
                            var approvals = result.Where(p => p.SupervisorRoleId == supervisorId).ToList();
                            roles = new List<Role>();

                            if (approvals.Any())
                            {
                                foreach (var approval in approvals)
                                {
                                    roles.Add(new Role
                                    {
                                        Id = approval.RoleId,
                                        Name = approval.Role.Name
                                    });
                                }

                                // The supervisor's name is fetched with a separate Roles query for
                                // each group.
                                lst.Add(new ApprovalManagementResponse
                                {
                                    ModuleId = moduleId,
                                    RolesList = roles,
                                    SupervisorRole = new Role
                                    {
                                        Id = approvals.FirstOrDefault()?.SupervisorRoleId ?? Guid.Empty,
                                        Name = _context.Roles.FirstOrDefault(r => r.Id == approvals.FirstOrDefault().SupervisorRoleId)?.Name ?? string.Empty
                                    }
                                });


                            }
                        }
                    }
                }

                // When no rows match the module, an empty list is returned as a success.
                return ApiResult<ApiResult>.ResponseSuccess(lst);
            }
            catch (Exception ex)
            {
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }


        /// <summary>
        /// Removes the module's approval rules through the repository, after the same tenant user
        /// check used by the other methods.
        /// </summary>
        public async Task<ApiResult> DeleteApprovalManagement(Guid appModuleId)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                var user = await _context.Users.FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();

                if (user == null)
                {
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
                }

                var result = await _repository.DeleteApprovalManagement(appModuleId);

                // As with saving, a zero count from the repository is reported as not found.
                if (result == 0)
                {
                    return ApiResult.ResponseNotFound("Unable to delete approval management");
                }

                return ApiResult.ResponseSuccess("Approval management deleted successfully.");
            }
            catch (Exception ex)
            {
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
