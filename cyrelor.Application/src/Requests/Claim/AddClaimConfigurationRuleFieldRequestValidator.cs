/*
 * Requires FieldName to be non-blank and at least two characters long, so "A" fails with "The
 * Field Name length must not be less than 2 characters."
 */
using FluentValidation;
using cyrelor.Shared;
using MediatR;
using cyrelor.Shared.Constants;

namespace cyrelor.Application.Requests.Claim;

public  class AddClaimConfigurationRuleFieldRequestValidator : AbstractValidator<AddClaimConfigurationRuleFieldRequest>
{
    public AddClaimConfigurationRuleFieldRequestValidator()
    {
        RuleFor(req => req.FieldName)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");

    }
}
