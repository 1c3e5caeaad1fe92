/*
 * Updates a rule by Id with new Rule text, an optional CreatedBy and its detail rows.
 * ValidateAsync stores the UpdateClaimConfigurationRuleRequestValidator outcome in
 * ValidationResult.
 */
using FluentValidation;
using cyrelor.Shared;
using System;
using MediatR;
using System.Collections.Generic;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class UpdateClaimConfigurationRuleRequest : BaseRequestWithValidation
{
    public Guid Id { get; set; }
    public string Rule { get; set; }
    public Guid? CreatedBy { get; set; }
    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<UpdateClaimConfigurationRuleRequestValidator>(this);
    }
    /// <summary>
    /// Initialized to an empty list, so it is not null unless a caller assigns null.
    /// </summary>
    public ICollection<UpdateClaimConfigurationRuleDetailRequest> ClaimConfigurationRuleDetail { get; set; } = new List<UpdateClaimConfigurationRuleDetailRequest>();
}
