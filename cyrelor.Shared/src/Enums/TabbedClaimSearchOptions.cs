/*
 * Tabs of the claim list numbered in sequence from AllClaims at 0 to UnIdentifedClaims at 20, with
 * aliases at the end.
 */
namespace cyrelor.Shared.Enums;

public enum TabbedClaimSearchOptions
{
  AllClaims,
  Unassigned,
  AssignedPending,
  PendingExternal,
  Escalated,
  Resolved,
  Inbound,
  Outbound,
  SentBack,
  InProgress,
  AssignedClaims,
  PendingAssignments,
  ReAssignedClaims,
  PendingApproval,
  WorkedClaims,
  PendingClaims,
  CompletedClaims,
  TransferredDepartment,
  ClientIntervention,
  DeclinedClaims,
  UnIdentifedClaims,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  All = AllClaims,
  /// <summary>
  /// Completed equals CompletedClaims, 16, and UnIdentifiedClaim equals UnIdentifedClaims, 20, so
  /// either spelling parses to the same tab.
  /// </summary>
  Completed = CompletedClaims,
  UnIdentifiedClaim = UnIdentifedClaims
}
