/*
 * Filter buckets for approvals, where All is 0.
 */
namespace cyrelor.Shared.Enums;

public enum ApprovalStatusEnum
{
  All,
  Assigned,
  PendingAssignments,
  Resolved,
  NearDeadline
}
