/*
 * Input for updating a role by Id, with the same members and Name rule as the create request.
 * ValidateAsync runs UpdateRoleRequestValidator through LazyValidator into ValidationResult. Id,
 * capacity and the id arrays have no rules, so a Guid.Empty Id passes validation.
 */
using System;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using FluentValidation;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.Role;

public class UpdateRoleRequest : BaseRequestWithValidation
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Nullable, so leaving the capacity out is distinct from setting it to 0.
    /// </summary>
    public int? PerDayClaimCapacity { get; set; }
    public Guid[] AssignedModuleIds { get; set; } = [];
    public Guid[] AssignedPayerTypeIds { get; set; } = [];

    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<UpdateRoleRequestValidator>(this);
    }
}
public class UpdateRoleRequestValidator : AbstractValidator<UpdateRoleRequest>
{
    public UpdateRoleRequestValidator()
    {
        // Needs 2 or more characters, the same length accepted when a role is created.
        RuleFor(req => req.Name).NotEmpty().WithMessage("{PropertyName} is required.")
            .MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");
    }
}
