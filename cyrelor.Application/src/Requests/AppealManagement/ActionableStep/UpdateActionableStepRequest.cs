/*
 * Input for updating an actionable step by Id. IsActive starts true, so an object built without
 * setting it stays active.
 */
using System;

namespace cyrelor.Application.Requests.AppealManagement.ActionableStep;

public class UpdateActionableStepRequest
{
    public Guid Id { get; set; }
    public string StepName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
