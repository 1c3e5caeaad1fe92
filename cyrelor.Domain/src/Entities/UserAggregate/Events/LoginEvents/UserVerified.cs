/*
 * Domain event carrying the verified User and a temporary password string.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;

public record UserVerified(User User, string tempPassword) : IDomainEvent;
