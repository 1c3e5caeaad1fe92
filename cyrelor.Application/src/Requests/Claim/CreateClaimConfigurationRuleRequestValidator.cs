/*
 * Requires Rule to be non-blank and at least two characters long, so "R" gives "The Rule length
 * must not be less than 2 characters." Payer type and details go unchecked.
 */
using FluentValidation;
using cyrelor.Shared;
using MediatR;

namespace cyrelor.Application.Requests.Claim;

public class CreateClaimConfigurationRuleRequestValidator : AbstractValidator<CreateClaimConfigurationRuleRequest>
{
    public CreateClaimConfigurationRuleRequestValidator()
    {
        RuleFor(req => req.Rule)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");
    }
}
