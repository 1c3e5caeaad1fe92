/*
 * Declares saving permissions from a request and reading them per role as a list of
 * PermissionsBySubModule; Task and List are not imported here and rely on global using directives.
 */
using cyrelor.Application.Requests.Permission;
using cyrelor.Application.Responses.Permission;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces
{
    public interface IPermissionService : IAppService
    {
        Task<ApiResult> SavePermissions(PermissionsRequest request);
        Task<ApiResult<List<PermissionsBySubModule>>> GetPermissionsByRole(PermissionsByRoleRequest request);
    }
}
