/*
 * Persists AppealTemplate entities through the EF Core DatabaseContext, with Add and Update each
 * saving straight away through SaveChanges. DeleteAppealTemplate marks a template as deleted
 * rather than removing it, and GetByIdAsync skips templates marked that way. GetByIdAsync also
 * loads the template's placeholders in the same query.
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
    public partial class AppealTemplateRepository : IAppealTemplateRepository
    {
        private DatabaseContext _context;

        public AppealTemplateRepository(DatabaseContext context,IWorkloadRepository workloadRepository, ILogger<LocalStorageService> logger, ITenantProvider tenantProvider)
        {
            _context = context;
        }
        public void Add(AppealTemplate entity)
        {
            _context.AppealTemplates.Add(entity);
            _context.SaveChanges();
        }

        public async Task<bool> DeleteAppealTemplate(Guid id)
        {
                // The key lookup ignores IsDeleted, so deleting a template that is already flagged
                // still finds it and reports success.
                var deletedSession= await _context.AppealTemplates.FindAsync(id);

                if (deletedSession == null)
                {
                    return false;
                }
                // Soft delete keeps the row and its placeholders in the database; only reads
                // through GetByIdAsync stop seeing it.
                deletedSession.IsDeleted = true;
               _context.AppealTemplates.Update(deletedSession);
                _context.SaveChanges();
                return true;


        }

        #region IDisposable Support
        /// <summary>
        /// Once set, further Dispose calls skip the body, and nothing owned by the context is
        /// released here.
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

        public async Task<AppealTemplate> GetByIdAsync(Guid id, bool readOnly = false)
        {
            // Returns null when the id is absent or flagged deleted; TemplatePlaceholders is
            // included so the collection is populated on return.
            return await _context.AppealTemplates.Where(x => x.Id == id && x.IsDeleted == false).
                Include(x => x.TemplatePlaceholders).FirstOrDefaultAsync();
        }

        public void Update(AppealTemplate entity)
        {
            _context.AppealTemplates.Update(entity);
            _context.SaveChanges();
        }
    }
}
