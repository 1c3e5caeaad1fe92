/*
 * Requires ReasonName to be non-blank, so "   " fails with "Reason Name is required." AppModuleId
 * is left unchecked.
 */
using FluentValidation;
using cyrelor.Shared;
using MediatR;

namespace cyrelor.Application.Requests.Claim;

public class ClaimsAddReasonRequestValidator : AbstractValidator<ClaimsAddReasonRequest>
{
    public ClaimsAddReasonRequestValidator()
    {
        RuleFor(req => req.ReasonName)
            .NotEmpty().WithMessage("{PropertyName} is required.");
    }
}
