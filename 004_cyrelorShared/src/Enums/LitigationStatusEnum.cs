namespace cyrelor.Shared.Enums;

/// <summary>
/// All is a filter, not a state.
/// </summary>
public enum LitigationStatusEnum
{
  All,
  Assigned,
  PendingAssignments,
  Resolved,
  NearDeadline
}
