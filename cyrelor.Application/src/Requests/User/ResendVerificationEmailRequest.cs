/*
 * Carries an email address for resending a verification message; ValidateAsync runs
 * ResendVerificationEmailValidator and stores the outcome in ValidationResult.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Messages;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.User
{
    public class ResendVerificationEmailRequest : BaseRequestWithValidation
    {
        public string Email { get; set; }

        public override async Task ValidateAsync()
        {
            ValidationResult = await LazyValidator.ValidateAsync<ResendVerificationEmailValidator>(this);
        }
    }

    public class ResendVerificationEmailValidator : AbstractValidator<ResendVerificationEmailRequest>
    {
        public ResendVerificationEmailValidator()
        {
            // FluentValidation's default cascade evaluates both rules, so a blank email can
            // produce the required message alongside the invalid-address one.
            RuleFor(req => req.Email)
                .NotEmpty().WithMessage("{PropertyName} is required")
                .IsValidEmailAddress().WithMessage("Invalid {PropertyName}! Please provide a valid email address.");
        }
    }
}
