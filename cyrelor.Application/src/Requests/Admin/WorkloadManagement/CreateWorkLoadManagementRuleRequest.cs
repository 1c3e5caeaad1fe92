/*
 * Defines the input for creating a workload rule with its detail lines, and a FluentValidation
 * validator for each of the two levels. Each type's ValidateAsync asks LazyValidator to run its
 * matching validator on the instance and stores the outcome in ValidationResult. The rule
 * validator checks only the Rule text and has no rule over WorkLoadManagementRuleDetail, so detail
 * lines are checked only when their own ValidateAsync is called.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Requests.Admin.WorkloadManagement
{
    public class CreateWorkLoadManagementRuleRequest : BaseRequestWithValidation
    {
        public Guid Id { get; set; }
        public string Rule { get; set; }
        /// <summary>
        /// Starts as an empty list, so a request that sends no details has zero lines rather than
        /// null unless null is assigned.
        /// </summary>
        public ICollection<CreateWorkLoadManagementRuleDetailRequest>? WorkLoadManagementRuleDetail { get; set; } = new List<CreateWorkLoadManagementRuleDetailRequest>();

        public override async Task ValidateAsync()
        {
            ValidationResult = await LazyValidator.ValidateAsync<CreateWorkLoadManagementRuleRequestValidator>(this);
        }
    }

    public class CreateWorkLoadManagementRuleRequestValidator : AbstractValidator<CreateWorkLoadManagementRuleRequest>
    {
        public CreateWorkLoadManagementRuleRequestValidator()
        {
            // A null or blank Rule fails NotEmpty; a one-character Rule such as "A" passes
            // NotEmpty but fails MinimumLength(2).
            RuleFor(req => req.Rule).NotEmpty()
                .WithMessage("{PropertyName} is required.")
                .MinimumLength(2)
                .WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");
        }
    }
    public class CreateWorkLoadManagementRuleDetailRequest : BaseRequestWithValidation
    {   
        public Guid ClaimConfigurationRuleFieldId { get; set; }
        public Guid? ClaimConfigurationRuleFieldValueId { get; set; }
        public string Operation { get; set; }
        public string LogicalOperator { get; set; }
        public int DisplayOrder { get; set; }
        /// <summary>
        /// The three optional values have no validation rules and may stay null.
        /// </summary>
        public string? MinRangeValue { get; set; }
        public string? MaxRangeValue { get; set; }
        public string? OtherFieldValue { get; set; }

        public override async Task ValidateAsync()
        {
            ValidationResult = await LazyValidator.ValidateAsync<CreateWorkLoadManagementRuleDetailRequestValidator>(this);
        }
    }

    public class CreateWorkLoadManagementRuleDetailRequestValidator : AbstractValidator<CreateWorkLoadManagementRuleDetailRequest>
    {
        public CreateWorkLoadManagementRuleDetailRequestValidator()
        {   
            // Guid.Empty counts as empty, so leaving this at its default fails.
            RuleFor(req => req.ClaimConfigurationRuleFieldId).NotEmpty()
                .WithMessage("{PropertyName} is required.");

            // Though the property is nullable, NotEmpty rejects both null and Guid.Empty, so a
            // valid detail must carry a real Id.
            RuleFor(req => req.ClaimConfigurationRuleFieldValueId).NotEmpty()
                .WithMessage("{PropertyName} is required.");

            RuleFor(req => req.Operation).NotEmpty()
                .WithMessage("{PropertyName} is required.")
                .MinimumLength(2)
                .WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");

            // One character such as "X" is enough here, while Operation needs at least two.
            RuleFor(req => req.LogicalOperator).NotEmpty()
                .WithMessage("{PropertyName} is required.")
                .MinimumLength(1)
                .WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");
        }
    }

}
