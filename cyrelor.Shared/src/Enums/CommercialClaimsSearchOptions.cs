namespace cyrelor.Shared.Enums;

/// <summary>
/// Same columns and order as MVA and WC options, so their numeric values match.
/// </summary>
public enum CommercialClaimsSearchOptions
{
  All,
  PracticeName,
  RenderingProvider,
  PatientName,
  ResponsiblePayer,
  DateOfService,
  CreatedDate,
  AgingBucket,
  ChargeAmount,
  MER,
  TotalPayment,
  InsuranceBalance,
  PayerType,
  ServiceType,
  AssignedMember,
  ClaimStatus,
  ReasonInAR,
  Status,
  StatusCode,
  CreatedBy,
  UpdatedBy,
  CreatedAt,
  UpdatedAt,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  AgingDueDate,
  CreatedDateRange,
  RetractionRate,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  Client = PracticeName,
  UpdatedDate = UpdatedAt,
  Assigned = AssignedMember,
  RetractionStatus = StatusCode
}
