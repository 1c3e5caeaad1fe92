namespace cyrelor.Shared.Enums;

/// <summary>
/// All is a filter, not a state; members follow declaration order.
/// </summary>
public enum ArbitrationStatusEnum
{
  All,
  Assigned,
  PendingAssignments,
  Resolved,
  NearDeadline,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  Disputed,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  Pending = PendingAssignments
}
