/*
 * Update form of the modifier request: it adds the modifier's Id and an Id for each condition, and
 * drops AppModuleId. All text fields default to empty strings and ModifierConditions to an empty
 * list, so a field left unset stays empty rather than null.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace cyrelor.Application.Requests.PaymentValidation.Modifier;

public class UpdateModifierRequest
{
    public Guid Id { get; set; }
    public string ModifierName { get; set; } = string.Empty;
    public string MultiplicationFactor { get; set; } = string.Empty;
    public ICollection<UpdateModifierConditionRequest> ModifierConditions { get; set; } = new List<UpdateModifierConditionRequest>();
}

public class UpdateModifierConditionRequest
{
    public Guid Id { get; set; }
    public string ModifierConditionName { get; set; } = string.Empty;
    public string ModifierConditionValue { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public string LogicalOperator { get; set; } = string.Empty;
}
