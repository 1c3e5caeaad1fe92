/*
 * Reads and writes AppModule rows through the EF Core DatabaseContext. Every list query except
 * GetByIdAsync also passes through FilterByTenant with the injected tenant provider and is ordered
 * by Index. When nothing matches, the list queries return null rather than an empty collection.
 * Add, Update and RemoveModule save at once, so each call is its own save.
 * SaveAppModulesDataForNewTenant copies a JSON seed of modules into a tenant, giving each module a
 * fresh id and relinking parents to those ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Shared.Extensions;
using System.IO;
using System.Reflection;

namespace cyrelor.Infrastructure.Data.Repositories
{
    public class AppModuleRepository : IAppModuleRepository
    {
        private DatabaseContext _context;
        private readonly ITenantProvider tenantProvider;
        /// <summary>
        /// Set on the first Dispose(bool) call so that later calls do nothing.
        /// </summary>
        private bool disposedValue;

        public AppModuleRepository(DatabaseContext _context, ITenantProvider tenantProvider)
        {
            this._context = _context;
            this.tenantProvider = tenantProvider;
        }
        /// <summary>
        /// Returns the non-deleted children of the module id, with their Permissions loaded.
        /// </summary>
        public async Task<ICollection<AppModule>> GetModules(Guid id, Guid roleId)
        {
            try
            {
                var modules = await _context.AppModules
                .Include(m => m.Permissions)
                .Where(m => m.ParentId == id && !m.IsDeleted).FilterByTenant(tenantProvider)
                .OrderBy(m => m.Index).ToListAsync();
                // Callers must check for null, because an empty result is never returned as a
                // collection.
                if (!modules.Any())
                    return null;
                return modules;
            }
            catch (Exception)
            {
                throw;
            }
        }


        public async Task SaveAppModulesDataForNewTenant(Guid tenantId)
        {
            // The seed file is read from a Seeds folder beside the executing assembly, so it must
            // be deployed there.
            var filePath = Path.Combine(
                               Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                               "Seeds", "AppModules.json");

            var fileContent = await File.ReadAllTextAsync(filePath, Encoding.UTF8);
            var modules = fileContent.FromJson<IEnumerable<AppModule>>();

            // Maps each seed id to its newly generated id, so the second pass can rewrite parent
            // links.
            var idMapping = new Dictionary<Guid, Guid>();
            // This pass must finish before parents are remapped, because a child may come before
            // its parent in the file.
            foreach (var module in modules)
            {
                BaseEntity baseEntity = module;
                var oldId = baseEntity.Id;
                var newId = Guid.NewGuid();

                idMapping[oldId] = newId;
                baseEntity.SetId(newId);
                baseEntity.TenantId = tenantId;
                baseEntity.CreatedAt = DateTime.UtcNow;
            }

            // Relinks parents to the new ids. For example, a module whose ParentId is seed id A,
            // where A maps to A2, gets ParentId A2. A parent id that is not in the file, or a null
            // one, becomes null, so that module becomes top-level.
            foreach (var module in modules)
            {
                if (module.ParentId.HasValue && idMapping.TryGetValue
                    (module.ParentId.HasValue ? module.ParentId.Value : Guid.Empty, out var newParentId))
                {
                    module.ParentId = newParentId;
                }
                else
                {
                    module.ParentId = null;
                }
            }

            // All seeded modules are inserted by the single SaveChangesAsync below.
            await _context.AppModules.AddRangeAsync(modules);
            await _context.SaveChangesAsync();
        }

        public async Task<ICollection<AppModule>> GetModulesByIds(List<Guid> ids, Guid roleId, Guid userId)
        {
            try
            {
                // The user's payer types decide which payer-specific modules pass the filter
                // further down.
                var userPayerTypes = await _context.UserPayerTypes
                    .Where(up => up.UserId == userId)
                    .ToListAsync();

                var userPayerTypeIds = new List<Guid>();
                if (userPayerTypes != null && userPayerTypes.Count > 0)
                {
                    userPayerTypeIds = userPayerTypes.Select(up => up.PayerTypeId).ToList();
                }

                var modules = await _context.AppModules
                    .Include(a => a.Permissions)
                    .Where(m => ids.Contains(m.ParentId ?? Guid.Empty)
                    && !m.IsDeleted
                    && m.Permissions.Any(p => p.AppModuleId == m.Id && p.RoleId == roleId)
                    && (m.PayerTypeId == Guid.Empty || userPayerTypeIds.Count == 0 || userPayerTypeIds.Contains(m.PayerTypeId)))
                    .FilterByTenant(tenantProvider)
                    .OrderBy(m => m.Index)
                    .ToListAsync();

                if (!modules.Any())
                    return null;

                return modules;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns main modules that are not deleted, whatever their IsActive value.
        /// </summary>
        public async Task<ICollection<AppModule>> GetMainModules()
        {
            try
            {
                var modules = await _context.AppModules
                    .Where(m => m.IsMainModule && !m.IsDeleted).FilterByTenant(tenantProvider)
                    .OrderBy(m => m.Index).ToListAsync();
                if (!modules.Any())
                    return null;
                return modules;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<ICollection<AppModule>> GetMainModulesByStatus(bool isActive)
        {
            try
            {
                var modules = await _context.AppModules
                    .Where(m => m.IsMainModule && !m.IsDeleted && m.IsActive == isActive).FilterByTenant(tenantProvider)
                    .OrderBy(m => m.Index).ToListAsync();
                if (!modules.Any())
                    return null;
                return modules;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns active, non-deleted main modules that have a RoleAppModules entry for roleId.
        /// The results are untracked, so changing them saves nothing unless they are passed to
        /// Update.
        /// </summary>
        public async Task<ICollection<AppModule>> GetMainModulesByRoleId(Guid roleId)
        {
            try
            {
                var modules = await _context.AppModules.Include(a => a.RoleAppModules)
                    .FilterByTenant(tenantProvider)
                    .Where(m => m.IsMainModule && !m.IsDeleted)
                    .Where(m => m.RoleAppModules.Any(ra => ra.RoleId == roleId) && m.IsActive)
                    .OrderBy(m => m.Index).AsNoTracking().ToListAsync();

                if (!modules.Any())
                    return null;
                return modules;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same as the role query, but the match is on a UserAppModules entry for userId.
        /// </summary>
        public async Task<ICollection<AppModule>> GetMainModulesAssignedToUser(Guid userId)
        {
            try
            {

                var modules = await _context.AppModules.Include(a => a.UserAppModules)
                    .FilterByTenant(tenantProvider)
                    .Where(m => m.IsMainModule && !m.IsDeleted)
                    .Where(m => m.UserAppModules.Any(ra => ra.UserId == userId) && m.IsActive)
                    .OrderBy(m => m.Index).AsNoTracking().ToListAsync();


                if (!modules.Any())
                    return null;
                return modules;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void Add(AppModule entity)
        {
            _context.AppModules.Add(entity);
            _context.SaveChanges();
        }

        public void AddRange(IEnumerable<AppModule> entities)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Looks up by primary key, checking tracked entities first, without the IsDeleted or
        /// FilterByTenant conditions the list queries add.
        /// </summary>
        public async Task<AppModule> GetByIdAsync(Guid id, bool readOnly = false)
        {
            return await _context.AppModules.FindAsync(id);
        }

        /// <summary>
        /// Deletes the row outright rather than setting IsDeleted. An unknown id returns without
        /// any change.
        /// </summary>
        public async Task RemoveModule(Guid id)
        {
            var module =  _context.AppModules.Find(id);
            if(module is null)
                return;
            _context.AppModules.Remove(module);
            _context.SaveChanges();
        }

        public void RemoveRange(IEnumerable<AppModule> entities)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Marks the whole entity as modified and saves it immediately.
        /// </summary>
        public void Update(AppModule entity)
        {
            _context.AppModules.Update(entity);
            _context.SaveChanges();
        }

        public void UpdateRange(IEnumerable<AppModule> entities)
        {
            throw new NotImplementedException();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public void Remove(AppModule entity)
        {
            throw new NotImplementedException();
        }
    }
}
