/*
 * Input for creating a role, with an optional daily claim capacity and arrays of assigned module
 * and payer type ids, both empty by default. ValidateAsync runs CreateRoleRequestValidator through
 * LazyValidator, and only Name has a rule.
 */
using System;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using FluentValidation;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.Role;

public class CreateRoleRequest : BaseRequestWithValidation
{
    public string Name { get; set; }
    public int? PerDayClaimCapacity { get; set; }
    public Guid[] AssignedModuleIds { get; set; } = [];
    public Guid[] AssignedPayerTypeIds { get; set; } = [];


    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<CreateRoleRequestValidator>(this);
    }
}
public class CreateRoleRequestValidator : AbstractValidator<CreateRoleRequest>
{
    public CreateRoleRequestValidator()
    {
        // A one-letter name such as "A" fails MinimumLength(2), while "AB" passes. {MinLength}
        // becomes 2 in the message.
        RuleFor(req => req.Name).NotEmpty().WithMessage("{PropertyName} is required.")
            .MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");
    }
}
