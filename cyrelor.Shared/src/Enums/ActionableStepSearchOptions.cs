/*
 * Search fields for actionable steps; CreatedAt shares CreatedDate's value, which is 3.
 */
namespace cyrelor.Shared.Enums;
public enum ActionableStepSearchOptions
{
  All,
  StepName,
  IsActive,
  CreatedDate,
  CreatedBy,
  CreatedAt = CreatedDate
}
