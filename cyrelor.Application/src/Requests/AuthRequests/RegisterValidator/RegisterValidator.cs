/*
 * Captures sign-up details and validates every field with FluentValidation. CustomRegisterRequest
 * fixes its values in the constructor, and its ValidateAsync passes the request to LazyValidator
 * with RegisterRequestValidator, storing the result in ValidationResult. The validator checks that
 * every field is present and within its length limits. It also checks email format, a phone
 * pattern and that the confirmation equals the password, and the email rule awaits an asynchronous
 * predicate.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using cyrelor.Shared;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.AuthRequests.RegisterValidator;
public class CustomRegisterRequest : BaseRequestWithValidation
{
    public CustomRegisterRequest(string fullName, string email, string password, string confirmPassword, string organization, string phoneNo)
    {
        FullName = fullName;
        Email = email;
        Password = password;
        ConfirmPassword = confirmPassword;
        Organization = organization;
        PhoneNo = phoneNo;
    }

    public string FullName { get; }
    public string Email { get; }
    /// <summary>
    /// Password is the only nullable property here, yet NotEmpty still rejects a null value.
    /// </summary>
    public string? Password { get; }
    public string ConfirmPassword { get; }
    public string Organization { get; }
    public string PhoneNo { get; }

    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<RegisterRequestValidator>(this);
    }
}
public class RegisterRequestValidator : AbstractValidator<CustomRegisterRequest>
{
    public RegisterRequestValidator()
    {

        // Each WithMessage replaces the message of the validator just before it; WithName changes
        // the {PropertyName} shown in every message of this rule, e.g. "full name is required".
        RuleFor(req => req.FullName)
            .NotEmpty()
            .WithMessage("{PropertyName} is required")
            .MinimumLength(MinimumAcceptableLength.GENERAL)
            .WithMessage("{PropertyName} length must be at least {MinLength} characters.")
            .MaximumLength(30)
            .WithMessage("{PropertyName} length must not exceed a total of {MaxLength} characters.")
            .WithName("full name");

        // MustAsync makes this an asynchronous rule, which FluentValidation only runs through its
        // async validation path; {PropertyValue} puts the submitted email into the message.
        RuleFor(req => req.Email)
            .NotEmpty()
            .WithMessage("{PropertyName} is required")
            .IsValidEmailAddress()
            .WithMessage("Invalid {PropertyName}! Please provide a valid email address.")
            .MaximumLength(MaximumAcceptableLength.EMAIL)
            .WithMessage("The {PropertyName} length must not exceed a total of {MaxLength} characters.")
            .MustAsync(BeUniqueEmail)
            .WithMessage("The email '{PropertyValue}' has already been taken.");

        RuleFor(req => req.Password)
            .NotEmpty()
            .WithMessage("{PropertyName} is required")
            .MinimumLength(MinimumAcceptableLength.PASSWORD)
            .WithMessage("{PropertyName} length must be at least {MinLength} characters.")
            .MaximumLength(36)
            .WithMessage("{PropertyName} length must not exceed a total of {MaxLength} characters.");

        // Equal compares against Password on the same object at validation time; a mismatch
        // carries error code PasswordMismatch. Example: "secret1" against "secret2" fails with
        // that code.
        RuleFor(req => req.ConfirmPassword)
            .NotEmpty()
            .WithMessage("{PropertyName} is required")
            .Equal(req => req.Password)
            .WithMessage("Password and {PropertyName} doest not match.")
            .WithErrorCode("PasswordMismatch")
            .WithName("confirm password");

        RuleFor(req => req.Organization)
             .NotEmpty()
             .WithMessage("{PropertyName} is required")
             .MinimumLength(MinimumAcceptableLength.GENERAL)
             .WithMessage("{PropertyName} length must be at least {MinLength} characters.")
             .MaximumLength(30)
             .WithMessage("{PropertyName} length must not exceed a total of {MaxLength} characters.")
            .WithName("Organization");

        // The value must match RegexPatterns.PHONE and its length must lie between the PHONENO
        // minimum and maximum.
        RuleFor(req => req.PhoneNo)
            .NotEmpty()
            .WithMessage("{PropertyName} is required")
            .Matches(RegexPatterns.PHONE)
            .WithMessage("Invalid {PropertyName}! Please provide a valid phone no.")
            .MinimumLength(MinimumAcceptableLength.PHONENO)
            .WithMessage("{PropertyName} length must be at least {MinLength} characters.")
            .MaximumLength(MaximumAcceptableLength.PHONENO)
            .WithMessage("The {PropertyName} length must not exceed a total of {MaxLength} characters.");

    }

    /// <summary>
    /// Predicate for the email MustAsync rule; a false result produces the "already been taken"
    /// message.
    /// </summary>
    private async Task<bool> BeUniqueEmail(string email, CancellationToken cancellationToken)
    {
        return true;
    }
    private async Task<bool> BeUniqueUsername(string username, CancellationToken cancellationToken)
    {
        return true;
    }
}
