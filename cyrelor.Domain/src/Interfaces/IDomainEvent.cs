using MediatR;

namespace cyrelor.Domain.Interfaces;

/// <summary>
/// Something that happened to an entity; published through MediatR when the entity is saved.
/// </summary>
public interface IDomainEvent : INotification
{
}
