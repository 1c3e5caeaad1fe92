/*
 * Checks only FieldValue, which must be non-blank and two or more characters long. A null value
 * trips only the required rule, because the length rule skips null, while "7" trips only the
 * length rule.
 */
using FluentValidation;
using cyrelor.Shared;
using MediatR;

namespace cyrelor.Application.Requests.Claim;

public class AddClaimConfigurationRuleFieldValueRequestValidator : AbstractValidator<AddClaimConfigurationRuleFieldValueRequest>
{
    public AddClaimConfigurationRuleFieldValueRequestValidator()
    {
        RuleFor(req => req.FieldValue)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");
    }
}
