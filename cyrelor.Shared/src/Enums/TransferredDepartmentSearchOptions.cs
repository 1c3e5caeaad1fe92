namespace cyrelor.Shared.Enums;

/// <summary>
/// All, at value 0, searches every column.
/// </summary>
public enum TransferredDepartmentSearchOptions
  {
    All,
    DepartmentName,
    CreatedDate,
    CreatedBy,
    /// <summary>
    /// Other names ClaimService gives these members.
    /// </summary>
    Department = DepartmentName,
    Date = CreatedDate
}
