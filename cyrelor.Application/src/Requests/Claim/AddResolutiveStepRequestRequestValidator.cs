/*
 * Requires ResolutiveStep to be non-blank. AppModuleId is not checked, so a null module passes.
 */
using FluentValidation;
using cyrelor.Shared;
using MediatR;

namespace cyrelor.Application.Requests.Claim;

public class AddResolutiveStepRequestRequestValidator : AbstractValidator<AddResolutiveStepRequest>
{
    public AddResolutiveStepRequestRequestValidator()
    {
        RuleFor(req => req.ResolutiveStep)
            .NotEmpty().WithMessage("{PropertyName} is required.");
    }
}
