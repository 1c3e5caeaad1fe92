/*
 * Domain event carrying the User whose password reset completed successfully.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.ResetPasswordEvents;

public record PasswordResetSucceeded(User User) : IDomainEvent;
