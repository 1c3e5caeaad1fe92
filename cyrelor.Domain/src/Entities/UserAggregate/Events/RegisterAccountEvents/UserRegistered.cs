/*
 * Domain event carrying the User that has just been registered.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.RegisterAccountEvents;

public record UserRegistered(User User) : IDomainEvent;
