/*
 * Stores and reads fee schedules through the database context and saves each change as soon as it
 * is made. Deletion is soft: the row stays in the table and is flagged as deleted. Lookups by id
 * also load the schedule's document.
 */
using Ardalis.GuardClauses;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Entities.Enrollment;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Repositories.Enrollment;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace cyrelor.Infrastructure.Data.Repositories.Enrollment
{
    public class FeeScheduleRepository : IFeeScheduleRepository
    {
        /// <summary>
        /// This is the only injected dependency that is kept, and every query and save below goes
        /// through it.
        /// </summary>
        private DatabaseContext _context;
        private bool disposedValue;

        public FeeScheduleRepository(DatabaseContext context, IWorkloadRepository workloadRepository, ILogger<LocalStorageService> logger, ITenantProvider tenantProvider, IVisibilityLevelService _visibilityLevelService, ICurrentUserProvider _currentUserProvider)
        {
            this._context = context;
        }

        public void Add(FeeSchedule entity)
        {
            throw new NotImplementedException();
        }

        public void AddRange(IEnumerable<FeeSchedule> entities)
        {
            throw new NotImplementedException();
        }

        public async Task<FeeSchedule> CreateFeeSchedule(FeeSchedule feeSchedule)
        {
            // A null schedule returns null without touching the context, so nothing is saved.
            if (feeSchedule == null)
                return null;
            _context.FeeSchedules.Add(feeSchedule);
            await _context.SaveChangesAsync();
            // The same instance is returned, now tracked by the context after the save.
            return  feeSchedule;
        }

        public async Task<bool> DeleteFeeSchedule(Guid id)
        {
            // The lookup by id runs synchronously; a missing id returns false and saves nothing.
            var fee = _context.FeeSchedules
                .FirstOrDefault(x => x.Id == id);

            if (fee == null)
                return false;
            // The row is flagged instead of removed, so it stays in the table; true tells the
            // caller a row was found and flagged.
            fee.IsDeleted = true;
            _context.FeeSchedules.Update(fee);
            await _context.SaveChangesAsync();
            return true;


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
        public async Task<FeeSchedule?> GetByIdAsync(Guid id, bool readOnly = false)
        {
            // The FeeScheduleDocument navigation is loaded with the schedule, and null is returned
            // when no row has this id.
            var fee = _context.FeeSchedules
                .Where(x=>x.Id==id)
                .Include(fs=>fs.FeeScheduleDocument)
                .FirstOrDefault();
            if(fee == null)
                return null;
            return fee;
        }

      

        public void Remove(FeeSchedule entity)
        {
            throw new NotImplementedException();
        }

        public void RemoveRange(IEnumerable<FeeSchedule> entities)
        {
            throw new NotImplementedException();
        }

        public void Update(FeeSchedule entity)
        {
            // SaveChanges runs at once and synchronously, so any other pending changes in the same
            // context are written with this one.
            _context.FeeSchedules.Update(entity);
            _context.SaveChanges();
        }

        public void UpdateRange(IEnumerable<FeeSchedule> entities)
        {
            throw new NotImplementedException();
        }
    }
}
