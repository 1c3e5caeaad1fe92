/*
 * Wraps a refresh token in a request whose ValidateAsync runs RefreshTokenRequestValidator through
 * LazyValidator; the only rule is that Token is not null, empty or whitespace.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.AuthRequests.RefreshTokenValidator;
public class RefreshTokenRequest : BaseRequestWithValidation
{
    public RefreshTokenRequest(string token)
    {
        Token = token;
    }

    public string Token { get; }
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<RefreshTokenRequestValidator>(this);
    }
}
public class RefreshTokenRequestValidator : AbstractValidator<RefreshTokenRequest>
{
    public RefreshTokenRequestValidator()
    {
        RuleFor(req => req.Token).NotEmpty();
    }
}
