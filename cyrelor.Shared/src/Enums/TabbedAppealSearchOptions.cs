/*
 * Tabs of the appeal list, where AllClaims is 0.
 */
namespace cyrelor.Shared.Enums;
public enum TabbedAppealSearchOptions
{
  AllClaims,
  PendingSubmission,
  PendingAppeals,
  CompletedAppeals,
  AssignedAppeals
}
