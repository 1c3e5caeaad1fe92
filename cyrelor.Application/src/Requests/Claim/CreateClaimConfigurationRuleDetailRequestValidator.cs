/*
 * Checks one detail row's two ids and its operator strings. IsConditionStart, IsConditionEnd,
 * DisplayOrder and ClaimConfigurationRuleId have no rules.
 */
using FluentValidation;
using cyrelor.Shared;
using MediatR;

namespace cyrelor.Application.Requests.Claim;

public class CreateClaimConfigurationRuleDetailRequestValidator : AbstractValidator<CreateClaimConfigurationRuleDetailRequest>
{
    public CreateClaimConfigurationRuleDetailRequestValidator()
    {
        // Guid.Empty counts as empty, so an unset field id fails here, and the same applies to the
        // value id below.
        RuleFor(req => req.ClaimConfigurationRuleFieldId)
            .NotEmpty().WithMessage("{PropertyName} is required.");

        RuleFor(req => req.ClaimConfigurationRuleFieldValueId)
            .NotEmpty().WithMessage("{PropertyName} is required.");

        // Operation needs two or more characters, so "=" fails with "The Operation length must not
        // be less than 2 characters."
        RuleFor(req => req.Operation)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters."); ;

        RuleFor(req => req.LogicalOperator)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .MinimumLength(1).WithMessage("The {PropertyName} length must not be less than {MinLength} characters."); ;
    }
}
