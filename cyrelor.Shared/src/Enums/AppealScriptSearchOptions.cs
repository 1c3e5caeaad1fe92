/*
 * Search fields for appeal scripts; CreatedAt is an alias of CreatedDate.
 */
namespace cyrelor.Shared.Enums;
public enum AppealScriptSearchOptions
  {
    All,
    ScriptName,
    ScriptContent,
    CreatedBy,
    CreatedDate,
    CreatedAt = CreatedDate
  }
