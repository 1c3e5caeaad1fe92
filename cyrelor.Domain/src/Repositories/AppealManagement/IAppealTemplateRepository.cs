/*
 * Adds deletion by id, reporting success as a bool, to the generic async repository for appeal
 * templates.
 */
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Shared.Abstractions;
using System;
using System.Threading.Tasks;

namespace cyrelor.Domain.Repositories.AppealManagement
{
    public interface IAppealTemplateRepository : IAsyncRepository<AppealTemplate>
    {
        Task<bool> DeleteAppealTemplate(Guid id);
    }
}
