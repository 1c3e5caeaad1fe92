/*
 * Domain event carrying the User whose password has been changed.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.ProfileEvents;

public record PasswordChanged(User User) : IDomainEvent;
