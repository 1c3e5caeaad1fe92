/*
 * Defines the password reset request and its rules, plus SetPasswordRequest, whose validator lives
 * in the SetPasswordValidator namespace. Both requests carry a token and a new password entered
 * twice. ValidateAsync on each hands the object to LazyValidator with its matching validator and
 * leaves the result in ValidationResult.
 */
using FluentValidation;
using cyrelor.Application.Requests.AuthRequests.SetPasswordValidator;
using cyrelor.Shared;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.AuthRequests.ResetPasswordValidator;
public class ResetPasswordRequest : BaseRequestWithValidation
{
    public string? Token { get; set; }
    public string? NewPassword { get; set; }
    public string? ConfirmPassword { get; set; }
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<ResetPasswordRequestValidator>(this);
    }
}
public class ResetPasswordRequestValidator : AbstractValidator<ResetPasswordRequest>
{
    public ResetPasswordRequestValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only tokens; the token's content is not
        // checked here.
        RuleFor(req => req.Token)
            .NotEmpty()
            .WithMessage("{PropertyName} is required.");

        // Length limits are literal here, 5 to 36 characters, so "abcd" fails and a 36-character
        // password passes.
        RuleFor(req => req.NewPassword)
            .NotEmpty()
            .WithMessage("{PropertyName} is required")
            .MinimumLength(5)
            .WithMessage("{PropertyName} length must be at least {MinLength} characters.")
            .MaximumLength(36)
            .WithMessage("{PropertyName} length must not exceed a total of {MaxLength} characters.")
            .WithName("new password");

        // Compared with NewPassword on the same object; a mismatch carries error code
        // PasswordMismatch.
        RuleFor(req => req.ConfirmPassword)
            .NotEmpty()
            .WithMessage("{PropertyName} is required")
            .Equal(req => req.NewPassword)
            .WithMessage("New password and {PropertyName} doest not match.")
            .WithErrorCode("PasswordMismatch")
            .WithName("confirm password");
    }
}
public class SetPasswordRequest : BaseRequestWithValidation
{
    public string? Token { get; set; }
    public string? NewPassword { get; set; }
    public string? ConfirmPassword { get; set; }
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<SetPasswordRequestValidator>(this);
    }
}
