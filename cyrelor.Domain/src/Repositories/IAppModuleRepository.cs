/*
 * Adds module queries to the generic repository: main modules overall, for a role, for a user or
 * by active status, and modules picked by ids or by an id within a role. It can also remove a
 * module and seed module data for a newly created tenant.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Shared.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories
{
    public interface IAppModuleRepository : IAsyncRepository<AppModule>
    {
        Task<ICollection<AppModule>> GetMainModules();
        Task<ICollection<AppModule>> GetMainModulesByRoleId(Guid roleId);
        Task<ICollection<AppModule>> GetMainModulesAssignedToUser(Guid userId);
        /// <summary>
        /// Takes a role id and a user id alongside the id list, so the result can depend on both.
        /// </summary>
        Task<ICollection<AppModule>> GetModulesByIds(List<Guid> ids, Guid roleId, Guid userId);
        Task<ICollection<AppModule>> GetModules(Guid id, Guid roleId);
        Task RemoveModule(Guid id);
        Task SaveAppModulesDataForNewTenant(Guid tenantId);

        Task<ICollection<AppModule>> GetMainModulesByStatus(bool isActive);
    }
}
