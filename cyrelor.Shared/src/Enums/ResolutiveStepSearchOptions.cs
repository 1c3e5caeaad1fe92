namespace cyrelor.Shared.Enums;

  /// <summary>
  /// All, at value 0, searches every column.
  /// </summary>
  public enum ResolutiveStepSearchOptions
  {
    All,
    Step,
    CreatedDate,
    CreatedBy,
    /// <summary>
    /// Other names ClaimService gives these members.
    /// </summary>
    Date = CreatedDate,
    By = CreatedBy
}
