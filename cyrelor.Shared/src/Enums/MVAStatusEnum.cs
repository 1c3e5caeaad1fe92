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
  NearDeadline,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  Rejected,
  Completed,
  Unassigned,
  InReview,
  Reviewed,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  Pending = PendingAssignments
}
