/*
 * Domain event pairing the registering User with the Token for verification.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.UserAggregate.Events.RegisterAccountEvents;

public record OnRegisterUserVerificationEmailSent(User User, Token Token) : IDomainEvent;
