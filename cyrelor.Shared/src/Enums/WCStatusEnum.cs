namespace cyrelor.Shared.Enums;

/// <summary>
/// All is a filter, not a state.
/// </summary>
public enum WCStatusEnum
{
  All,
  Assigned,
  PendingAssignments,
  Resolved,
  NearDeadline,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  SEARCH,
  Aging,
  Unassigned,
  HasOpenT,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  ALL = All,
  ASSIGNED = Assigned,
  RESOLVED = Resolved,
  PENDING = PendingAssignments,
  AllWcClaims = All
}
