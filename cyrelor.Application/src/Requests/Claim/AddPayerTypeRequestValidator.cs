/*
 * Rejects a payer type whose Type is null, empty or only whitespace, and reports "Type is
 * required."
 */
using FluentValidation;
using System;
using cyrelor.Shared;
using MediatR;

namespace cyrelor.Application.Requests.Claim;

public class AddPayerTypeRequestValidator : AbstractValidator<AddPayerTypeRequest>
{
    public AddPayerTypeRequestValidator()
    {
        RuleFor(req => req.Type)
            .NotEmpty().WithMessage("{PropertyName} is required."); 
    }
}
