/*
 * Extends the generic appeal repository with a create that returns the appeal and a delete by id
 * that reports success as a bool.
 */
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Shared.Abstractions;
using System;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories.AppealManagement
{
    public interface IAppealRepository : IAsyncRepository<Appeal>
    {
        Task<Appeal> CreateAppeal(Appeal appeal);
        Task<bool> DeleteAppeal(Guid id);
    }
}
