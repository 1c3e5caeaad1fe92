/*
 * Domain event carrying the User whose account has been verified.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;

public record AccountVerified(User User) : IDomainEvent;
