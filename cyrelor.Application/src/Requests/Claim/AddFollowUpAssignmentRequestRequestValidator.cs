/*
 * Requires note text, an alert-day count and a follow-up date. The assignee and claim ids are left
 * unchecked.
 */
using FluentValidation;
using cyrelor.Shared;
using MediatR;

namespace cyrelor.Application.Requests.Claim;

public class AddFollowUpAssignmentRequestRequestValidator : AbstractValidator<AddFollowUpAssignmentRequest>
{
    public AddFollowUpAssignmentRequestRequestValidator()
    {
        RuleFor(req => req.NoteDetail)
            .NotEmpty().WithMessage("{PropertyName} is required.");

        // The property is nullable, but a null alert-day count still fails this rule.
        RuleFor(req => req.FollowUpAlertDays)
            .NotEmpty().WithMessage("{PropertyName} is required.");

        // An unset DateTime holds DateTime.MinValue, which NotEmpty treats as empty and rejects.
        RuleFor(req => req.FollowUpDate)
            .NotEmpty().WithMessage("{PropertyName} is required.");
    }
}
