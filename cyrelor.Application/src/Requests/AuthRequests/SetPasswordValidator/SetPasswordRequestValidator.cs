/*
 * Validates SetPasswordRequest, declared in the ResetPasswordValidator namespace, with the same
 * rules ResetPasswordRequestValidator applies: a non-empty token, a new password of 5 to 36
 * characters, and a confirmation equal to it.
 */
using FluentValidation;
using cyrelor.Application.Requests.AuthRequests.ResetPasswordValidator;
using cyrelor.Shared.Constants;

namespace cyrelor.Application.Requests.AuthRequests.SetPasswordValidator;

public class SetPasswordRequestValidator : AbstractValidator<SetPasswordRequest>
{
    public SetPasswordRequestValidator()
    {
        RuleFor(req => req.Token)
            .NotEmpty()
            .WithMessage("{PropertyName} is required.");

        RuleFor(req => req.NewPassword)
            .NotEmpty()
            .WithMessage("{PropertyName} is required")
            .MinimumLength(5)
            .WithMessage("{PropertyName} length must be at least {MinLength} characters.")
            .MaximumLength(36)
            .WithMessage("{PropertyName} length must not exceed a total of {MaxLength} characters.")
            .WithName("new password");

        // A mismatch with NewPassword fails with error code PasswordMismatch; the name "confirm
        // password" fills {PropertyName} in both messages.
        RuleFor(req => req.ConfirmPassword)
            .NotEmpty()
            .WithMessage("{PropertyName} is required")
            .Equal(req => req.NewPassword)
            .WithMessage("New password and {PropertyName} doest not match.")
            .WithErrorCode("PasswordMismatch")
            .WithName("confirm password");
    }
}
