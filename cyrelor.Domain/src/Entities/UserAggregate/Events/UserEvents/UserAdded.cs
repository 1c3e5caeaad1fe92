/*
 * An event carrying a newly added user, usable as a domain event and a MediatR notification.
 */
using MediatR;
using cyrelor.Domain.Interfaces;
using User = cyrelor.Domain.Entities.UserAggregate.User;

namespace cyrelor.Domain.Entities.UserAggregate.Events.UserEvents;

public record UserAdded(User User) : IDomainEvent, INotification;
