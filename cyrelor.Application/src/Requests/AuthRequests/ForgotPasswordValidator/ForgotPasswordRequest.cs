/*
 * Carries the email for a forgot-password request and validates it by handing itself to
 * LazyValidator with ForgotPasswordRequestValidator, storing the outcome in ValidationResult.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.AuthRequests.ForgotPasswordValidator;
public class ForgotPasswordRequest : BaseRequestWithValidation
{
    public string? Email { get; set; }

    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<ForgotPasswordRequestValidator>(this);
    }
}
