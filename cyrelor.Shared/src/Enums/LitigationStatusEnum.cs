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
  NearDeadline,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  UnderLitigationRequestTab,
  LitigationRequestTab,
  LitigationRequestApp,
  RespondersDashboard,
  Dashboard
}
