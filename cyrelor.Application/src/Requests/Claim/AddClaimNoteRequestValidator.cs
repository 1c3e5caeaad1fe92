/*
 * Rejects a blank Note and a ClaimId equal to Guid.Empty, which is what an unset non-nullable Guid
 * holds. Each failure reports "{PropertyName} is required."
 */
using FluentValidation;
using cyrelor.Shared;
using MediatR;

namespace cyrelor.Application.Requests.Claim;

public class AddClaimNoteRequestValidator : AbstractValidator<AddClaimNoteRequest>
{
    public AddClaimNoteRequestValidator()
    {
        RuleFor(req => req.Note)
            .NotEmpty().WithMessage("{PropertyName} is required.");

        RuleFor(req => req.ClaimId)
            .NotEmpty().WithMessage("{PropertyName} is required.");
    }
}
