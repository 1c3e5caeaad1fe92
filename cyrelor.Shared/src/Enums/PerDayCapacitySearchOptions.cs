/*
 * Search fields for per-day capacity records.
 */
using cyrelor.Shared.Enums;

namespace cyrelor.Shared.Enums;

public enum PerDayCapacitySearchOptions
  {
    All,
    Capacity,
    CapacityName,
    RoleName,
    CreatedBy,
    CreatedAt
  }
