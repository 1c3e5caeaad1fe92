namespace cyrelor.Shared.Enums;
  /// <summary>
  /// All, at value 0, searches every listed column.
  /// </summary>
  public enum AssignedClaimsByUserDetailSearchOptions
  {
    All,
    ClaimId,
    PracticeName,
    RenderingProvider,
    PatientName,
    ResponsiblePayer,
    /// <summary>
    /// Other names ClaimService gives these members.
    /// </summary>
    RenderProvider = RenderingProvider,
    Practice = PracticeName
}
