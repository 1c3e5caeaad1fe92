/*
 * Input for creating an actionable step: a module Guid and a step name, which is empty by default.
 */
using System;

namespace cyrelor.Application.Requests.AppealManagement.ActionableStep;

public class CreateActionableStepRequest
{
    public Guid AppModuleId { get; set; }
    public string StepName { get; set; } = string.Empty;
    
}
