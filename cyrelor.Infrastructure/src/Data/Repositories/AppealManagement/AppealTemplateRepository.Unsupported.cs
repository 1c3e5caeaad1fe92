/*
 * The range and removal members of this repository throw NotSupportedException. A call to
 * AddRange, Remove, RemoveRange or UpdateRange fails at once and stages nothing.
 */
using cyrelor.Domain.Entities.AppealManagement;

namespace cyrelor.Infrastructure.Data.Repositories.AppealManagement
{
    public partial class AppealTemplateRepository
    {
        public void AddRange(IEnumerable<AppealTemplate> entities)
        {
            throw new NotSupportedException();
        }

        public void Remove(AppealTemplate entity)
        {
            throw new NotSupportedException();
        }

        public void RemoveRange(IEnumerable<AppealTemplate> entities)
        {
            throw new NotSupportedException();
        }

        public void UpdateRange(IEnumerable<AppealTemplate> entities)
        {
            throw new NotSupportedException();
        }
    }
}
