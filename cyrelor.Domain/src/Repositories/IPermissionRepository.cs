/*
 * Extends the permission repository with a lookup of the permissions a role holds under one main
 * module.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Shared.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories
{
    public interface IPermissionRepository : IAsyncRepository<Permission>
    {
        Task<List<Permission>> GetPermissionsByRole(Guid mainModuleId, Guid roleId);
    }
}
