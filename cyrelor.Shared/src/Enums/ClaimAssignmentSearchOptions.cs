/*
 * Search fields for claim assignments; Date is an alias of ImportedAt, which is 4.
 */
namespace cyrelor.Shared.Enums;
  public enum ClaimAssignmentSearchOptions
  {
    All,
    Id,
    ImportedClaims,
    ImportedBy,
    ImportedAt,
    Date = ImportedAt,
    Amount
  }
