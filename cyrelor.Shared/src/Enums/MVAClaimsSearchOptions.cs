namespace cyrelor.Shared.Enums;

/// <summary>
/// Numeric values match CommercialClaimsSearchOptions member for member.
/// </summary>
public enum MVAClaimsSearchOptions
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
  AgingFromDate,
  AgingToDate,
  AssignedToId,
  DirectPayment,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  AssignedToName = AssignedMember,
  CreatedById = CreatedBy
}
