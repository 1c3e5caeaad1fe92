/*
 * Adds deletion by id, reporting success as a bool, to the generic async repository for appeal
 * scripts.
 */
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Shared.Abstractions;
using System;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories.AppealManagement
{
    public interface IAppealScriptRepository : IAsyncRepository<AppealScript>
    {
        Task<bool> DeleteAppealScript(Guid id);
    }
}
