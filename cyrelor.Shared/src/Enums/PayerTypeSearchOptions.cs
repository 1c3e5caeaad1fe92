namespace cyrelor.Shared.Enums;

/// <summary>
/// All, at value 0, searches every column.
/// </summary>
public enum PayerTypeSearchOptions
  {
    All,
    PayerType,
    CreatedBy,
    CreatedAt,
    CreatedByName = CreatedBy,
    /// <summary>
    /// Other names ClaimService gives these members.
    /// </summary>
    BySubject = PayerType,
    ByCreator = CreatedBy,
    ByDate = CreatedAt
  }
