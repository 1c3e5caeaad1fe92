/*
 * Exposes an entity's domain events as a read-only list and offers a separate method to clear
 * them.
 */
namespace  cyrelor.Domain.Interfaces;

public interface IHasDomainEvents
{
    IReadOnlyList<IDomainEvent> DomainEvents { get; }

    void ClearDomainEvents();
}
