/*
 * An event pairing an admin user with a newly added user, usable as a MediatR notification.
 */
using MediatR;
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.UserEvents;

public record ToAdmin_UserAdded(User AdminUser, User UserJustAdded) : IDomainEvent, INotification;
