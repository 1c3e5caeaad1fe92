/*
 * Search fields for fee schedules; Start_Date is an alias of CreatedAt.
 */
namespace cyrelor.Shared.Enums;

public enum FeeScheduleSearchOptions
  {
    All,
    Name,
    CreatedBy,
    CreatedAt,
    Start_Date = CreatedAt
  }
