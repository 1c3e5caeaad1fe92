/*
 * Domain event carrying the User whose login is being confirmed.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;

public record ConfirmLoggedIn(User User) : IDomainEvent;
