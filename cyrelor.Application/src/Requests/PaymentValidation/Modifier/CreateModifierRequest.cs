/*
 * Plain data for creating a modifier within an app module: a name, a multiplication factor held as
 * a string, and a list of conditions. Each condition is a name, value, operation and logical
 * operator, all strings defaulting to empty.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace cyrelor.Application.Requests.PaymentValidation.Modifier;

public class CreateModifierRequest
{
    public Guid AppModuleId { get; set; }
    public string ModifierName { get; set; } = string.Empty;
    public string MultiplicationFactor { get; set; } = string.Empty;
    public ICollection<CreateModifierConditionRequest> ModifierConditions { get; set; } = new List<CreateModifierConditionRequest>();
}

public class CreateModifierConditionRequest
{
    public string ModifierConditionName { get; set; } = string.Empty;
    public string ModifierConditionValue { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public string LogicalOperator { get; set; } = string.Empty;
}
