namespace cyrelor.Shared.Enums;
  /// <summary>
  /// The count members name numeric columns, not text.
  /// </summary>
  public enum AssignedClaimsByUserSearchOptions
  {
    All,
    AssignedClaimsCount,
    WorkedClaimsCount,
    PendingClaimsCount,
    AssignedUserId,
    AssignedUserName,
    AssignedDate
  }
