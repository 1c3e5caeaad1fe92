/*
 * Search fields for fee schedule rules; Date is an alias of CreatedAt.
 */
namespace cyrelor.Shared.Enums;
public enum FeeScheduleRuleSearchOptions
  {
    All,
    Name,
    CreatedBy,
    CreatedAt,
    Date = CreatedAt
  }
