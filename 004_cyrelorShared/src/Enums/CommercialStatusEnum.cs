namespace cyrelor.Shared.Enums;

/// <summary>
/// All is a filter, not a state.
/// </summary>
public enum CommercialStatusEnum
{
  All,
  Assigned,
  PendingAssignments,
  Resolved,
  NearDeadline
}
