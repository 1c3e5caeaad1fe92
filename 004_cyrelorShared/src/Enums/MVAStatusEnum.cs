namespace cyrelor.Shared.Enums;

/// <summary>
/// All is a filter, not a state.
/// </summary>
public enum MVAStatusEnum
{
  All,
  Assigned,
  PendingAssignments,
  Resolved,
  NearDeadline
}
