/*
 * Plain data for creating a fee schedule rule, with no validation of its own. Each matching
 * criterion (payer type, state, ZIP range, modifier) has an Is...Selected flag beside its value.
 * RVUBundlingLogics lists logic ids, each with its own IsSelected flag, and starts as an empty
 * list.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace cyrelor.Application.Requests.PaymentValidation.FeeScheduleRule;

public class CreateFeeScheduleRuleRequest
{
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
    public ICollection<CreateFeeScheduleBundlingLogicRequest> RVUBundlingLogics { get; set; } = new List<CreateFeeScheduleBundlingLogicRequest>();
}

public class CreateFeeScheduleBundlingLogicRequest
{
    public Guid LogicId { get; set; }
    public bool IsSelected { get; set; }
}
