/*
 * Carries a workload rule to be created: its name, active flag, the role and app module it applies
 * to, and a list of detail entries. ValidateAsync runs CreateWorkLoadManagementValidator through
 * LazyValidator and stores the outcome in ValidationResult. Only the two ids are checked; the
 * detail entries are not validated here.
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
    public class CreateWorkLoadManagementRequest : BaseRequestWithValidation
    {
        /// <summary>
        /// Starts as an empty list, so a request built without details still has a collection to
        /// add to.
        /// </summary>
        public ICollection<CreateWorkLoadManagementRuleDetailRequest> WorkLoadManagementRuleDetail { get; set; } = new List<CreateWorkLoadManagementRuleDetailRequest>();

        public Guid RoleId { get; set; }
        public Guid AppModuleId { get; set; }
        public string RuleName { get; set; }
        public bool IsActive { get; set; }
        public override async Task ValidateAsync() =>
            ValidationResult = await LazyValidator.ValidateAsync<CreateWorkLoadManagementValidator>(this);
    }

    public class CreateWorkLoadManagementValidator : AbstractValidator<CreateWorkLoadManagementRequest>
    {
        public CreateWorkLoadManagementValidator()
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
