/*
 * Stores and retrieves ActionableStep records through the EF Core DatabaseContext, writing each
 * change with an immediate synchronous SaveChanges. Deletion is soft: the row stays in the table
 * with IsDeleted set, and GetByIdAsync filters such rows out. Only the context is kept from the
 * constructor's arguments.
 */
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Repositories.AppealManagement;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Infrastructure.Data.Repositories.AppealManagement
{
    public partial class ActionableStepRepository : IActionableStepRepository
    {
        private DatabaseContext _context;

        public ActionableStepRepository(DatabaseContext context,IWorkloadRepository workloadRepository, ILogger<LocalStorageService> logger, ITenantProvider tenantProvider)
        {
            _context = context;
        }
        public void Add(ActionableStep entity)
        {
            _context.ActionableSteps.Add(entity);
            _context.SaveChanges();
        }

        public async Task<bool> DeleteActionableStep(Guid id)
        {
                // FindAsync looks up by primary key with no IsDeleted filter, so calling this on
                // an already soft-deleted step still returns true.
                var deletedSession= await _context.ActionableSteps.FindAsync(id);

                if (deletedSession == null)
                {
                    return false;
                }
                // Setting the flag instead of removing the row means later GetByIdAsync calls for
                // this id return null.
                deletedSession.IsDeleted = true;
               _context.ActionableSteps.Update(deletedSession);
                _context.SaveChanges();
                return true;


        }

        #region IDisposable Support
        /// <summary>
        /// Guards Dispose so repeated calls do nothing; the shared context itself is not disposed
        /// here.
        /// </summary>
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {


                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        public async Task<ActionableStep> GetByIdAsync(Guid id, bool readOnly = false)
        {
            // Yields null for a missing or soft-deleted id, and eager-loads CreatedBy so callers
            // can read the creator without a second query.
            return await _context.ActionableSteps.Where(x => x.Id == id && x.IsDeleted == false).Include(x => x.CreatedBy).FirstOrDefaultAsync();
        }

        public void Update(ActionableStep entity)
        {
            _context.ActionableSteps.Update(entity);
            _context.SaveChanges();
        }
    }
}
