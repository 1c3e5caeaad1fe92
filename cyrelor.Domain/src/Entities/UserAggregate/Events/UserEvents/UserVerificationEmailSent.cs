/*
 * An event carrying the user and token for a sent verification email, usable as a MediatR
 * notification.
 */
using MediatR;
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.UserEvents;

public record UserVerificationEmailSent(User User, Token Token) : IDomainEvent, INotification;
