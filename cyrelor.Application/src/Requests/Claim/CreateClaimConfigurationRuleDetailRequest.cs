/*
 * Describes one condition row of a claim configuration rule: the field and field value it refers
 * to, the Operation and LogicalOperator strings, start and end flags, and DisplayOrder. Instances
 * sit in CreateClaimConfigurationRuleRequest.ClaimConfigurationRuleDetail, and ValidateAsync
 * checks only this row through CreateClaimConfigurationRuleDetailRequestValidator.
 */
using FluentValidation;
using cyrelor.Shared;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using MediatR;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class CreateClaimConfigurationRuleDetailRequest : BaseRequestWithValidation
{
    public Guid ClaimConfigurationRuleFieldId{ get; set; }
    public Guid ClaimConfigurationRuleFieldValueId { get; set; }
    public string Operation { get; set; }
    public  string LogicalOperator { get; set; }
    public  bool IsConditionStart { get; set; }
    public  bool IsConditionEnd { get; set; }
    public  int DisplayOrder { get; set; }
    [ForeignKey("Id")]
    public  Guid ClaimConfigurationRuleId { get; set; }

    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<CreateClaimConfigurationRuleDetailRequestValidator>(this);
    }
}
