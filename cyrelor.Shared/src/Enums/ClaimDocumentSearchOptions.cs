namespace cyrelor.Shared.Enums;

/// <summary>
/// All, at value 0, searches every column.
/// </summary>
public enum ClaimDocumentSearchOptions
  {
    All,
    Name,
    CreatedBy,
    CreatedAt,
    /// <summary>
    /// Other names ClaimService gives these members.
    /// </summary>
    FileName = Name
}
