/*
 * Adds deletion by id, reporting success as a bool, to the generic async repository for actionable
 * steps.
 */
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Shared.Abstractions;
using System;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories.AppealManagement
{
    public interface IActionableStepRepository : IAsyncRepository<ActionableStep>
    {
        Task<bool> DeleteActionableStep(Guid id);
    }
}
