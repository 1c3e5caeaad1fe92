using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Data.Repositories.Common;

namespace cyrelor.Infrastructure.Data.Repositories
{
    public class PermissionRepository(DatabaseContext databaseContext) : EfRepository<Permission>(databaseContext), IPermissionRepository
    {
        /// <summary>
        /// The role's permissions on the modules below the main module: its sub-modules and their
        /// items, each with its module and that module's parent.
        /// </summary>
        public async Task<List<Permission>> GetPermissionsByRole(Guid mainModuleId, Guid roleId)
        {
            return await DbSet
                .Include(p => p.AppModule).ThenInclude(m => m.ParentModule)
                .Where(p => p.RoleId == roleId && !p.AppModule.IsDeleted
                    && (p.AppModule.ParentId == mainModuleId || p.AppModule.ParentModule!.ParentId == mainModuleId))
                .OrderBy(p => p.AppModule.ParentId == mainModuleId ? p.AppModule.Index : p.AppModule.ParentModule!.Index)
                .ThenBy(p => p.AppModule.Index)
                .ToListAsync();
        }
    }
}
