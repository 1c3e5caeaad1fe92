/*
 * Requests for confirming an account with a token and for resending the verification email, each
 * paired with its own validator. Each ValidateAsync passes its request to LazyValidator with the
 * matching validator as the type argument and stores the result in ValidationResult.
 */
using System;
using cyrelor.Shared;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Messages;
using FluentValidation;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.AuthRequests.AccountVerification;

public class AccountVerificationRequest : BaseRequestWithValidation
{
    public string Token { get; set; }

    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<AccountVerificationValidator>(this);
    }
}

public class AccountVerificationValidator : AbstractValidator<AccountVerificationRequest>
{
    public AccountVerificationValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only tokens, and nothing else about the
        // token is checked here.
        RuleFor(req => req.Token)
            .NotEmpty().WithMessage("{PropertyName} is required");
    }
}

public class ResendAccountVerificationEmailRequest : BaseRequestWithValidation
{
    public string Email { get; set; }

    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<ResendAccountVerificationEmailValidator>(this);
    }
}

public class ResendAccountVerificationEmailValidator : AbstractValidator<ResendAccountVerificationEmailRequest>
{
    public ResendAccountVerificationEmailValidator()
    {
        // The email must be non-empty and must also pass the project's IsValidEmailAddress
        // extension. Each message fills {PropertyName} with the display name of Email.
        RuleFor(req => req.Email)
            .NotEmpty().WithMessage("{PropertyName} is required")
            .IsValidEmailAddress().WithMessage("Invalid {PropertyName}! Please provide a valid email address.");
    }
}
