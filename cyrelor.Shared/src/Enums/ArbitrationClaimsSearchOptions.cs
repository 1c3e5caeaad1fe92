/*
 * Arbitration claim search fields; with no ClaimID member, values after AssignedMember differ from
 * AllClaimsSearchOptions.
 */
namespace cyrelor.Shared.Enums;
public enum ArbitrationClaimsSearchOptions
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
  /// <summary>
  /// ClaimStatus is 15 here, but 16 in AllClaimsSearchOptions, so a numeric cast between the two
  /// would not line up.
  /// </summary>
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
  AssignedUser,
  AppModuleId
}
