/*
 * Defines the input for updating a workload rule and its detail lines, with a FluentValidation
 * validator for each level. As on create, each ValidateAsync runs its matching validator through
 * LazyValidator and stores the outcome in ValidationResult. Checks are fewer than on create: the
 * rule validator looks only at Rule, and the detail validator only at Operation, so no Id on a
 * detail line is validated.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.Admin.WorkloadManagement
{
    public class UpdateWorkLoadManagementRuleRequest : BaseRequestWithValidation
    {
        public Guid Id { get; set; }
         public string Rule { get; set; }
        public string RuleType { get; set; }
        public DateTime CreatedDate { get; set; }
        public Guid? CreatedBy { get; set; }
        public string Status { get; set; }
        public Guid? UpdateBy { get; set; }
        public DateTime UpdatedDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// Defaults to an empty list; the rule validator has no rule for it, so lines are validated
        /// only through their own ValidateAsync.
        /// </summary>
        public ICollection<UpdateWorkLoadManagementRuleDetailRequest>? WorkLoadManagementRuleDetail { get; set; } = new List<UpdateWorkLoadManagementRuleDetailRequest>();


        public override async Task ValidateAsync()
        {
            ValidationResult = await LazyValidator.ValidateAsync<UpdateWorkLoadManagementRuleRequestValidator>(this);
        }
    }

    public class UpdateWorkLoadManagementRuleRequestValidator : AbstractValidator<UpdateWorkLoadManagementRuleRequest>
    {
        public UpdateWorkLoadManagementRuleRequestValidator()
        {
            RuleFor(req => req.Rule).NotEmpty()
                .WithMessage("{PropertyName} is required.")
                .MinimumLength(2)
                .WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");
        }
    }

    public class UpdateWorkLoadManagementRuleDetailRequest : BaseRequestWithValidation
    {
        public Guid Id { get; set; }
        public Guid ClaimConfigurationRuleFieldId { get; set; }
        /// <summary>
        /// Not nullable here, unlike on create, so an omitted value arrives as Guid.Empty and no
        /// rule rejects it.
        /// </summary>
        public Guid ClaimConfigurationRuleFieldValueId { get; set; }
        public string Operation { get; set; }
        public string LogicalOperator { get; set; }
        public int DisplayOrder { get; set; }
        /// <summary>
        /// No validator rule reads this attribute or checks WorkLoadManagementRuleId.
        /// </summary>
        [ForeignKey("Id")]
        public Guid WorkLoadManagementRuleId { get; set; }
        public string? MinRangeValue { get; set; }
        public string? MaxRangeValue { get; set; }
        public string? OtherFieldValue { get; set; }

        public override async Task ValidateAsync()
        {
            ValidationResult = await LazyValidator.ValidateAsync<UpdateWorkLoadManagementRuleDetailRequestValidator>(this);
        }
    }

    public class UpdateWorkLoadManagementRuleDetailRequestValidator : AbstractValidator<UpdateWorkLoadManagementRuleDetailRequest>
    {
        public UpdateWorkLoadManagementRuleDetailRequestValidator()
        {
            // An Operation of one character such as "X" fails MinimumLength(2), and a blank one
            // fails NotEmpty.
            RuleFor(req => req.Operation).NotEmpty()
                .WithMessage("{PropertyName} is required.")
                .MinimumLength(2)
                .WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");
        }
    }
}
