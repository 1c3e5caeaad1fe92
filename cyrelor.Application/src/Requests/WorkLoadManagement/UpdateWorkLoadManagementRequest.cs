/*
 * Carries changes to an existing workload rule, named by Id, along with its role, app module,
 * name, active flag and detail entries. ValidateAsync runs UpdateWorkLoadManagementValidator and
 * stores the outcome in ValidationResult. That validator checks only AppModuleId and RoleId, so Id
 * and the detail list go unchecked.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using cyrelor.Application.Requests.Admin.WorkloadManagement;

namespace cyrelor.Application.Requests.WorkLoadManagement
{
    public class UpdateWorkLoadManagementRequest : BaseRequestWithValidation
    {
        /// <summary>
        /// Starts as an empty list, so an update built without details still has a collection
        /// rather than null.
        /// </summary>
        public ICollection<UpdateWorkLoadManagementRuleDetailRequest> WorkLoadManagementRuleDetail { get; set; } = new List<UpdateWorkLoadManagementRuleDetailRequest>();
        public Guid Id { get; set; }
        public Guid RoleId { get; set; }
        public Guid AppModuleId { get; set; }
        public string RuleName { get; set; }
        public bool IsActive { get; set; }
        public override async Task ValidateAsync() =>
            ValidationResult = await LazyValidator.ValidateAsync<UpdateWorkLoadManagementValidator>(this);
    }

    public class UpdateWorkLoadManagementValidator : AbstractValidator<UpdateWorkLoadManagementRequest>
    {
        public UpdateWorkLoadManagementValidator()
        {
            RuleFor(req => req.AppModuleId)
         .NotEmpty().WithMessage("{PropertyName} is required.")
         .Must(id => Guid.TryParse(id.ToString(), out _)).WithMessage("{PropertyName} must be a valid GUID.");

            RuleFor(req => req.RoleId)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .Must(id => Guid.TryParse(id.ToString(), out _)).WithMessage("{PropertyName} must be a valid GUID.");

        }
    }
}
