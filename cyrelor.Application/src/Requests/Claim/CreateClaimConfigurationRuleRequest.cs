/*
 * Creates a rule with its text, payer type, optional module and a list of detail rows.
 * ValidateAsync runs CreateClaimConfigurationRuleRequestValidator, whose rules cover Rule alone
 * and not the detail rows.
 */
using FluentValidation;
using cyrelor.Shared;
using System;
using MediatR;
using System.Collections.Generic;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class CreateClaimConfigurationRuleRequest : BaseRequestWithValidation
{
    public Guid Id { get; set; }
    public string Rule { get; set; }
    public Guid? AppModuleId { get; set; }
    public Guid PayerTypeId { get; set; }
    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<CreateClaimConfigurationRuleRequestValidator>(this);
    }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public ICollection<CreateClaimConfigurationRuleDetailRequest> ClaimConfigurationRuleDetail { get; set; } = new List<CreateClaimConfigurationRuleDetailRequest>();
}
