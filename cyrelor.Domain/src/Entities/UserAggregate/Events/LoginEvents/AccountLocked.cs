/*
 * Domain event carrying the User whose account has been locked.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;

public record AccountLocked(User User) : IDomainEvent;
