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
    ResponsiblePayer
  }
