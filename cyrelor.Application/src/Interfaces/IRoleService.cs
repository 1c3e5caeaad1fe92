/*
 * Declares role creation, lookup, update and deletion plus dropdown lists of roles; Guid and
 * ICollection are used without imports here and rely on global using directives.
 */
using cyrelor.Application.Requests.Role;
using cyrelor.Application.Responses.Role;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces
{
    public interface IRoleService : IAppService
    {
        Task<ApiResult<RoleResponse>> CreateRole(CreateRoleRequest request);

        Task<ApiResult<ICollection<RoleResponse>>> GetRoles();
        Task<ApiResult<ICollection<RoleResponse>>> GetRolesByModuleId(Guid moduleId);

        Task<ApiResult<ICollection<RoleResponseForDDL>>> GetRolesForDDL();
        Task<ApiResult<RoleResponse>> GetRoleById(Guid id);

        Task<ApiResult> DeleteRole(Guid roleID);
        Task<ApiResult> UpdateRole(UpdateRoleRequest request);
        /// <summary>
        /// Overloads the parameterless GetRolesForDDL: passing the bool picks this overload, and
        /// leaving it out picks the other.
        /// </summary>
        Task<ApiResult<ICollection<RoleResponseForDDL>>> GetRolesForDDL(bool includePendingApprovalRoles);
    }
}
