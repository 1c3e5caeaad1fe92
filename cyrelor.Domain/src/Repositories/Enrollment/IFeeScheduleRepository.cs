/*
 * Extends the generic fee schedule repository with a create that returns the schedule and a delete
 * by id reporting success as a bool.
 */
using cyrelor.Domain.Entities.Enrollment;
using cyrelor.Shared.Abstractions;
using System;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories.Enrollment
{
    public interface IFeeScheduleRepository : IAsyncRepository<FeeSchedule>
    {
        Task<FeeSchedule> CreateFeeSchedule(FeeSchedule feeSchedule);
        Task<bool> DeleteFeeSchedule(Guid id);
    }
}
