/*
 * Declares asynchronous operations on application modules. It lists modules and complete
 * sub-modules by id, and main modules overall, by role or for the current user. It also adds,
 * updates and deletes modules, changes their status and fetches one by id. Every result comes
 * wrapped in ApiResult.
 */
using cyrelor.Application.Requests.Admin.AppModule;
using cyrelor.Application.Requests.Admin.WorkloadManagement;
using cyrelor.Application.Responses.AppModule;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cyrelor.Application.Interfaces
{
    public interface IAppModule
    {
        Task<ApiResult<ICollection<ModulesResponse>>> GetModules(Guid id);
        Task<ApiResult<ICollection<CompleteSubModulesResponse>>> GetCompleteSubModules(Guid id);

        Task<ApiResult<ICollection<MainModulesResponse>>> GetMainModules();

        Task<ApiResult<ICollection<MainModulesResponse>>> GetMainModulesByRoleId(Guid roleId);

        /// <summary>
        /// No user id is passed, so the implementation has to find the user itself.
        /// </summary>
        Task<ApiResult<ICollection<MainModulesResponse>>> GetMainModulesAssignedToUser();

        Task<ApiResult> AddModule(CreateAppModuleRequest request);
        Task<ApiResult> UpdateModule(UpdateAppModuleRequest request);
        Task<ApiResult> DeleteModule(Guid id);
        /// <summary>
        /// Returns the AppModule domain entity itself instead of a response type.
        /// </summary>
        Task<ApiResult<AppModule>> GetModuleById(Guid id);
        Task<ApiResult<List<MainModuleDDLResponse>>> GetMainModuleDDls();
        Task<ApiResult> UpdateAppModuleStatus(UpdateAppModuleStatusRequest request);
    }
}
