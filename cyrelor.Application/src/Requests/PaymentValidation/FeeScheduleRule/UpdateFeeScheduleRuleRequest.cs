/*
 * Same shape as the creation request for a fee schedule rule, plus the Id of the rule to change.
 * Each bundling-logic entry also carries an Id of its own beside LogicId. The values are plain
 * data with no checks here; the ZIP bounds default to empty strings and RVUBundlingLogics to an
 * empty list, so unset fields are not null.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace cyrelor.Application.Requests.PaymentValidation.FeeScheduleRule;

/// <summary>
/// As in creation, PayerTypeId and StateId may be left out (null) for a rule that has none.
/// </summary>
public class UpdateFeeScheduleRuleRequest
{
    public Guid Id  {get; set; }
    public Guid? PayerTypeId { get; set; }
    public Guid? StateId { get; set; }
    public string Rulename { get; set; } = string.Empty;
    public string? MinZipValue { get; set; } = string.Empty;
    public string? MaxZipValue { get; set; } = string.Empty;
    public bool IsPayerTypeSelected { get; set; }
    public bool IsStateSelected { get; set; }
    public bool IsZipSelected { get; set; }
    public Guid FeeScheduleId { get; set; }
    public bool IsModifierSelected { get; set; }
    public Guid? ModifierId { get; set; }
    public Guid AppModuleId { get; set; }
    public string? Percentile { get; set; }
    public ICollection<UpdateFeeScheduleBundlingLogicRequest> RVUBundlingLogics { get; set; } = new List<UpdateFeeScheduleBundlingLogicRequest>();
}

public class UpdateFeeScheduleBundlingLogicRequest
{
    public Guid Id { get; set ; }
    public Guid LogicId { get; set; }
    public bool IsSelected { get; set; }
}
