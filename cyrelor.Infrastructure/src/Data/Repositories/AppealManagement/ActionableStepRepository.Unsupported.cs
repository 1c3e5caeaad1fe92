/*
 * The bulk and removal members of this repository throw NotSupportedException. Any caller of
 * AddRange, Remove, RemoveRange or UpdateRange gets that exception, and nothing is staged on the
 * context.
 */
using cyrelor.Domain.Entities.AppealManagement;

namespace cyrelor.Infrastructure.Data.Repositories.AppealManagement
{
    public partial class ActionableStepRepository
    {
        public void AddRange(IEnumerable<ActionableStep> entities)
        {
            throw new NotSupportedException();
        }

        public void Remove(ActionableStep entity)
        {
            throw new NotSupportedException();
        }

        public void RemoveRange(IEnumerable<ActionableStep> entities)
        {
            throw new NotSupportedException();
        }

        public void UpdateRange(IEnumerable<ActionableStep> entities)
        {
            throw new NotSupportedException();
        }
    }
}
