namespace cyrelor.Shared.Enums;

/// <summary>
/// All, at value 0, searches every column.
/// </summary>
public enum ClaimsRulesSearchOptions
{
  All,
  RuleName,
  CreatedDate,
  CreatedBy,
  PayerType,
  /// <summary>
  /// Other names the claim repository gives these options.
  /// </summary>
  Rules = RuleName,
  Date = CreatedDate
}
