namespace cyrelor.Shared.Enums;

  /// <summary>
  /// ImportedClaimsCount is numeric; the other columns are text or dates.
  /// </summary>
  public enum ImportedClaimSearchOptions
  {
    All,
    ImportedClaimsCount,
    FileName,
    ImportedBy,
    ImportedAt,
    /// <summary>
    /// Other names ClaimService gives these members.
    /// </summary>
    ClaimImportedCount = ImportedClaimsCount,
    Date = ImportedAt
}
