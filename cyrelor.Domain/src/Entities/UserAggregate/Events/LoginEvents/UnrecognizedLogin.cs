/*
 * Domain event carrying the User for whom an unrecognized login occurred.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;

public record UnrecognizedLogin(User User) : IDomainEvent;
