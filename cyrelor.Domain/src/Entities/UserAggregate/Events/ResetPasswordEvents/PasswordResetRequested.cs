/*
 * An event carrying the user and token for a password reset request, usable as a MediatR
 * notification.
 */
using MediatR;
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.ResetPasswordEvents;

public record PasswordResetRequested(User User, Token Token) : IDomainEvent, INotification;
