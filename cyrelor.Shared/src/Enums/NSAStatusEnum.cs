namespace cyrelor.Shared.Enums;

/// <summary>
/// Has ReAssigned and PendingDeadline but no Resolved, unlike the other status enums.
/// </summary>
public enum NSAStatusEnum
{
  All,
  Assigned,
  PendingAssignments,
  ReAssigned,
  NearDeadline,
  PendingDeadline,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  Reviewed,
  Submitted,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  Pending = PendingAssignments,
  Reassigned = ReAssigned
}
