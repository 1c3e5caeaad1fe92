/*
 * Holds a claim configuration rule field name plus optional Id and ModuleId. ValidateAsync runs
 * AddClaimConfigurationRuleFieldRequestValidator on this instance and stores the outcome in
 * ValidationResult, which callers read after awaiting.
 */
using cyrelor.Shared;
using System;
using MediatR;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class AddClaimConfigurationRuleFieldRequest : BaseRequestWithValidation
{
    /// <summary>
    /// The field to rename (UpdateFieldNames); unset when adding.
    /// </summary>
    public Guid? Id { get; set; }
    public string FieldName { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid? ModuleId { get; set; }
    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<AddClaimConfigurationRuleFieldRequestValidator>(this);
    }
}
