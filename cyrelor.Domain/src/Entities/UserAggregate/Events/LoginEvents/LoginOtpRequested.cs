/*
 * Domain event carrying the User who asked for a login OTP.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.LoginEvents;

public record LoginOtpRequested(User User) : IDomainEvent;
