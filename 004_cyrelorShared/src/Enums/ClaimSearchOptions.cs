namespace cyrelor.Shared.Enums;

/// <summary>
/// Id and ClaimID are separate columns. Inserting a member shifts the numbers of every member after
/// it, including IsDeleted and TenantId.
/// </summary>
public enum ClaimSearchOptions
{
  All,
  Id,
  ClaimID,
  PracticeName,
  RenderingProvider,
  PatientName,
  ResponsiblePayer,
  DateOfService,
  CreatedDate,
  AgingBucket,
  ChargeAmount,
  ChargeId,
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
  CreatedAt,
  UpdatedBy,
  UpdatedAt,
  IsDeleted,
  TenantId
}
