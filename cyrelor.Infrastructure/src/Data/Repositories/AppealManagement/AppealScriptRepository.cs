/*
 * Stores appeal scripts through an Entity Framework Core context. Add, Update and
 * DeleteAppealScript each save synchronously right away, and deletion only sets IsDeleted.
 * GetByIdAsync hides flagged scripts and loads each one's creator, while the range and remove
 * operations throw NotSupportedException.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Repositories.AppealManagement;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using System.Threading.Tasks;

namespace cyrelor.Infrastructure.Data.Repositories.AppealManagement
{
    public class AppealScriptRepository(DatabaseContext context, IWorkloadRepository workloadRepository,
        ILogger<LocalStorageService> logger, ITenantProvider tenantProvider) : IAppealScriptRepository
    {
        private readonly DatabaseContext _context=context;

        public void Add(AppealScript entity)
        {
            _context.AppealScripts.Add(entity);
            _context.SaveChanges();
        }

        public void AddRange(IEnumerable<AppealScript> entities)
        {
            throw new NotSupportedException();
        }

        public async Task<bool> DeleteAppealScript(Guid id)
        {
            // FindAsync looks up by primary key and applies no IsDeleted check, so deleting an
            // already-deleted script still returns true.
            var appealScript= await _context.AppealScripts.FindAsync(id);

            if(appealScript== null)
            {
                return false;
            }
            appealScript.IsDeleted = true;
            _context.AppealScripts.Update(appealScript);
            // This is the synchronous SaveChanges inside an async method, so the calling thread
            // waits for the database.
            _context.SaveChanges();
            return true;
        }

        private bool disposedValue;
        /// <summary>
        /// Only sets the disposed flag; nothing else is released.
        /// </summary>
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

        /// <summary>
        /// Returns null for an unknown or soft-deleted id.
        /// </summary>
        public async Task<AppealScript?> GetByIdAsync(Guid id, bool readOnly = false)
        {
            var appealScript = await _context.AppealScripts.Where(x => x.Id == id && !x.IsDeleted)
                .Include(x => x.CreatedBy).FirstOrDefaultAsync();

            return appealScript;
        }

        public void Remove(AppealScript entity)
        {
            throw new NotSupportedException();
        }

        public void RemoveRange(IEnumerable<AppealScript> entities)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Saves immediately after marking the script for update.
        /// </summary>
        public void Update(AppealScript entity)
        {
            _context.AppealScripts.Update(entity);
            _context.SaveChanges();
        }

        public void UpdateRange(IEnumerable<AppealScript> entities)
        {
            throw new NotSupportedException();
        }
    }
}
