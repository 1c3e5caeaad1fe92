namespace cyrelor.Shared.Enums;

/// <summary>
/// Numeric values match MVA and Commercial options member for member.
/// </summary>
public enum WCClaimsSearchOptions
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
  ClaimCompletedDate,
  TotalNotePayment,
  CombinedBalance,
  ClaimID,
  PracticeId,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  UploadDate = CreatedAt,
  TotalClaimPayment = TotalPayment
}
