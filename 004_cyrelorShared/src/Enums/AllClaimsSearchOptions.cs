namespace cyrelor.Shared.Enums;

/// <summary>
/// Underlying values follow declaration order, so new members go at the end to keep stored or sent
/// numbers stable.
/// </summary>
public enum AllClaimsSearchOptions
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
  ClaimID,
  ClaimStatus,
  ReasonInAR,
  Status,
  StatusCode,
  CreatedBy,
  UpdatedBy,
  CreatedAt,
  UpdatedAt,
  ChargeId
}
