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
    AssignedDate,
    /// <summary>
    /// Tabs and filters ClaimService names.
    /// </summary>
    WorkPercentage,
    /// <summary>
    /// Other names ClaimService gives these members.
    /// </summary>
    ID = AssignedUserId
}
