/*
 * Search fields for workload management rules, where All is 0.
 */
namespace cyrelor.Shared.Enums;

  public enum WorkloadManagementSearchOptions
  {
    All,
    Role,
    AppModule,
    Workload,
    IsActive,
    CreatedAt,
    UpdatedAt,
    CreatedBy,
    UpdatedByID,
    RuleName
  }
