/*
 * Fails when Department is null, empty or whitespace-only and reports "Department is required." No
 * other rule applies.
 */
using FluentValidation;
using cyrelor.Shared;
using MediatR;

namespace cyrelor.Application.Requests.Claim;

public class AddTransferredDepartmentRequestValidator : AbstractValidator<AddTransferredDepartmentRequest>
{
    public AddTransferredDepartmentRequestValidator()
    {
        RuleFor(req => req.Department)
            .NotEmpty().WithMessage("{PropertyName} is required."); 
    }
}
