/*
 * Workload search fields; None equals All, and AppModuleName equals ModuleName.
 */
namespace cyrelor.Shared.Enums;

public enum WorkLoadSearchOptions
  {
    All,
    RoleName,
    ModuleName,
    None = All,
    AppModuleName = ModuleName
  }
