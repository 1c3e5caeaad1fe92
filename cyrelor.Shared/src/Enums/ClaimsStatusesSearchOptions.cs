namespace cyrelor.Shared.Enums;

/// <summary>
/// All, at value 0, searches every column.
/// </summary>
public enum ClaimsStatusesSearchOptions
{
  All,
  StatusName,
  CreatedDate,
  CreatedBy,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  Last3Months,
  MostRecentlyCreated,
  UpdatedStatuses
}
