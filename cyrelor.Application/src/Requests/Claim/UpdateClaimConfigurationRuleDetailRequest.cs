/*
 * Carries the editable fields of one claim configuration rule detail: an operation, an optional
 * logical operator, condition start and end flags and a display order. ValidateAsync passes the
 * request to LazyValidator with UpdateClaimConfigurationRuleDetailRequestValidator. That validator
 * checks only Operation, so the Guid, flag and order fields pass unchecked.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Messages;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Application.Requests.Claim;
public class UpdateClaimConfigurationRuleDetailRequest : BaseRequestWithValidation
{
    public Guid Id { get; set; }
    public Guid ClaimConfigurationRuleFieldId { get; set; }
    public Guid ClaimConfigurationRuleFieldValueId { get; set; }
    /// <summary>
    /// null! only silences nullable warnings; a missing value still arrives as null and fails
    /// NotEmpty.
    /// </summary>
    public string Operation { get; set; } = null!;
    public string? LogicalOperator { get; set; }
    public bool IsConditionStart { get; set; }
    public bool IsConditionEnd { get; set; }
    public int DisplayOrder { get; set; }
    [ForeignKey(nameof(Id))]
    public Guid ClaimConfigurationRuleId { get; set; }
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<UpdateClaimConfigurationRuleDetailRequestValidator>(this);
    }
}
public class UpdateClaimConfigurationRuleDetailRequestValidator : AbstractValidator<UpdateClaimConfigurationRuleDetailRequest>
{
    public UpdateClaimConfigurationRuleDetailRequestValidator()
    {
        RuleFor(req => req.Operation)
           .NotEmpty()
           .WithMessage("{PropertyName} is required.")
           .MinimumLength(MinimumAcceptableLength.GENERAL)
           .WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");

    }
}
