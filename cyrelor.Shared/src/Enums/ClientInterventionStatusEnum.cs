namespace cyrelor.Shared.Enums;

/// <summary>
/// All is a filter value, not a state a request can hold.
/// </summary>
public enum ClientInterventionStatusEnum
{
  All,
  Requested,
  Reported,
  Completed,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  Scheduled,
  Pending,
  InReview
}
