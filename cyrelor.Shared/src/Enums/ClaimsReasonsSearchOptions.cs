namespace cyrelor.Shared.Enums;

/// <summary>
/// All, at value 0, searches every column.
/// </summary>
public enum ClaimsReasonsSearchOptions
{
  All,
  ReasonName,
  CreatedDate,
  CreatedBy,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  CreateAtClient,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  Name = ReasonName,
  CreateAt = CreatedDate
}
