/*
 * Checks an UpdateClaimConfigurationRuleRequest: its Rule must be non-empty and at least
 * MinimumAcceptableLength.GENERAL characters long, and no other member is validated here.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;
public class UpdateClaimConfigurationRuleRequestValidator : AbstractValidator<UpdateClaimConfigurationRuleRequest>
{
    public UpdateClaimConfigurationRuleRequestValidator()
    {
        RuleFor(req => req.Rule)
           .NotEmpty()
           .WithMessage("{PropertyName} is required.")
           .MinimumLength(MinimumAcceptableLength.GENERAL)
           .WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");

    }
}
