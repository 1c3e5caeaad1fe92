/*
 * Input that pairs a list of role ids with a supervisor role id and an app module id, together
 * with its validator. ValidateAsync hands the request to LazyValidator with
 * CreateApprovalManagementRequestValidator and stores the result in ValidationResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using FluentValidation;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.Role;

public class CreateApprovalManagementRequest : BaseRequestWithValidation
{
    public ICollection<Guid> RoleIdList { get; set; }
    public Guid SupervisorRoleId { get; set; }
    public Guid AppModuleId { get; set; }

    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<CreateApprovalManagementRequestValidator>(this);
    }
}

public class CreateApprovalManagementRequestValidator : AbstractValidator<CreateApprovalManagementRequest>
{
    public CreateApprovalManagementRequestValidator()
    {
        // Both checks reject Guid.Empty, each with its own message.
        RuleFor(req => req.SupervisorRoleId)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .NotEqual(Guid.Empty).WithMessage("{PropertyName} must be a valid GUID.");

        RuleFor(req => req.AppModuleId)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .NotEqual(Guid.Empty).WithMessage("{PropertyName} must be a valid GUID.");

        // NotEmpty rejects a null or empty list. The Must lets null through so that null is
        // reported only by NotEmpty. A list such as [validId, Guid.Empty] fails the Must because
        // one entry is empty.
        RuleFor(req => req.RoleIdList)
            .NotEmpty().WithMessage("{PropertyName} must not be empty.")
            .Must(list => list == null || list.All(id => id != Guid.Empty)).WithMessage("All RoleIds must be valid non-empty GUIDs.");
    }
}
