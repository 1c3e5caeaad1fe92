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
  NearDeadline,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  OpenUnresolved,
  OpenResolved,
  DeniedUnresolved,
  DeniedResolved,
  PartialPaid,
  PartiallyResolved,
  Declined,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  Pending = PendingAssignments
}
