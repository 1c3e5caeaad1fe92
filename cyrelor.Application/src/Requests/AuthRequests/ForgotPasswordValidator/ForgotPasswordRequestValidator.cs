/*
 * Checks the Email of a ForgotPasswordRequest: it must be present, pass the IsValidEmailAddress
 * extension, and be at most 200 characters long.
 */
using FluentValidation;
using cyrelor.Shared.Extensions;

namespace cyrelor.Application.Requests.AuthRequests.ForgotPasswordValidator;

public class ForgotPasswordRequestValidator : AbstractValidator<ForgotPasswordRequest>
{
    public ForgotPasswordRequestValidator()
    {
        // MaximumLength(200) fills {MaxLength} with 200, so a 201-character address is rejected
        // with a message that quotes 200.
        RuleFor(req => req.Email)
            .NotEmpty().WithMessage("{PropertyName} is required")
            .IsValidEmailAddress().WithMessage("Invalid {PropertyName}! Please provide a valid email address.")
            .MaximumLength(200).WithMessage("The {PropertyName} length must not exceed a total of {MaxLength} characters.");
    }
}
