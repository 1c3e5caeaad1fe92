/*
 * Carries a value for the rule field named by FieldId, with an optional module, timestamps and
 * active flag. IsAddingPayerTypeValue is a plain bool, so it is false unless set. ValidateAsync
 * stores the AddClaimConfigurationRuleFieldValueRequestValidator outcome in ValidationResult.
 */
using cyrelor.Shared;
using System;
using MediatR;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class AddClaimConfigurationRuleFieldValueRequest : BaseRequestWithValidation
{
    public Guid? Id { get; set; }
    public Guid? FieldId { get; set; }
    public string? FieldValue { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; } 
    public Guid? ModuleId { get; set; }
    public bool IsAddingPayerTypeValue { get; set; }
    public bool? IsActive { get; set; }
    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<AddClaimConfigurationRuleFieldValueRequestValidator>(this);
    }
}
