/*
 * Requires StatusName to be non-blank, so "   " fails with "Status Name is required." AppModuleId
 * is left unchecked.
 */
using FluentValidation;
using cyrelor.Shared;
using MediatR;

namespace cyrelor.Application.Requests.Claim;

public class ClaimsAddStatusRequestValidator : AbstractValidator<ClaimsAddStatusRequest>
{
    public ClaimsAddStatusRequestValidator()
    {
        RuleFor(req => req.StatusName)
            .NotEmpty().WithMessage("{PropertyName} is required.");
    }
}
