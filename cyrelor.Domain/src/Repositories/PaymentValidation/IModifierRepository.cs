/*
 * Declares storage for modifier aggregates on top of the generic async repository, adding creation
 * and a lookup by modifier name instead of identifier.
 */
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Repositories.PaymentValidation
{
    public interface IModifierRepository : IAsyncRepository<ModifierAggregate>
    {
        Task<ModifierAggregate> CreateModifierAsync(ModifierAggregate modifier);
        Task<ModifierAggregate> GetModifierByNameAsync(string modifierName);
    }
}
