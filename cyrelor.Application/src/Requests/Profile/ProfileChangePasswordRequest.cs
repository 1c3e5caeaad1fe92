/*
 * Carries a password change and checks it before use: ValidateAsync runs
 * ProfileChangePasswordRequestValidator through LazyValidator and stores the result in
 * ValidationResult. The old and new passwords must be present and 5 to 36 characters long. The
 * confirmation must be present and equal to NewPassword.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.Profile;

public class ProfileChangePasswordRequest : BaseRequestWithValidation
{
    public string OldPassword { get; set; }
    public string NewPassword { get; set; }
    public string ConfirmPassword { get; set; }
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<ProfileChangePasswordRequestValidator>(this);
    }
}

public class ProfileChangePasswordRequestValidator : AbstractValidator<ProfileChangePasswordRequest>
{
    public ProfileChangePasswordRequestValidator()
    {
        RuleFor(req => req.OldPassword)
            .NotEmpty().WithMessage("{PropertyName} is required")
            .MinimumLength(5).WithMessage("{PropertyName} length must be at least {MinLength} characters.")
            .MaximumLength(36).WithMessage("{PropertyName} length must not exceed a total of {MaxLength} characters.");

        // Lengths count UTF-16 characters, so a 36-character password passes and a 37-character
        // one fails.
        RuleFor(req => req.NewPassword)
            .NotEmpty().WithMessage("{PropertyName} is required")
            .MinimumLength(5).WithMessage("{PropertyName} length must be at least {MinLength} characters.")
            .MaximumLength(36).WithMessage("{PropertyName} length must not exceed a total of {MaxLength} characters.");

        // Equal uses default string equality, so case matters; a mismatch carries the error code
        // PasswordMismatch besides its message.
        RuleFor(req => req.ConfirmPassword)
            .NotEmpty().WithMessage("{PropertyName} is required")
            .Equal(req => req.NewPassword)
            .WithErrorCode("PasswordMismatch")
            .WithMessage("Password and {PropertyName} doest not match.")
            .WithName("confirm password");
    }
}
