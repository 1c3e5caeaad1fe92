/*
 * Claim search fields numbered from 0, with aliases at the end that reuse earlier values; parsing
 * an alias name gives the same value as its target, so both names select the same field.
 */
namespace cyrelor.Shared.Enums;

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
  /// <summary>
  /// Continuing the numbering, ChargeId is 24, and the members below run from ID at 25 up to
  /// ServiceTypeCode at 45.
  /// </summary>
  ChargeId,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  ID,
  PONFacilityName,
  AssessmentName,
  SecondaryPayer,
  TertiaryPayer,
  Estimated_Insurance,
  Estimated_Patinet,
  Service_Facility_NPINumber,
  Service_Facility_Name,
  ServiceFacility,
  BilledCptCode,
  BilledCptCodeDescription,
  AssignedUserId,
  AssignedUserTeamId,
  BillingProviderReportDate,
  IcdCode1,
  IcdCode2,
  IcdCode3,
  IcdCode4,
  PaidAmountReportDate,
  ServiceTypeCode,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  None = All,
  Rendering_Provider = RenderingProvider,
  Patient_Name = PatientName,
  Practice_Name = PracticeName,
  Charge_Date = DateOfService,
  /// <summary>
  /// Created_Date maps to CreatedAt, which is 22, not to CreatedDate, which is 6; the two dates are
  /// different members here.
  /// </summary>
  Created_Date = CreatedAt,
  Modified_Date = UpdatedAt,
  Charge_Amount = ChargeAmount,
  Total_Payment = TotalPayment,
  Claim_Status = ClaimStatus,
  Reason_In_AR = ReasonInAR,
  AR_Aging_Days = AgingBucket,
  /// <summary>
  /// ClaimConfigurationStatus and Claim_Status both resolve to ClaimStatus, 16, and
  /// ClaimConfigurationReason and Reason_In_AR both resolve to ReasonInAR, 17.
  /// </summary>
  ClaimConfigurationStatus = ClaimStatus,
  ClaimConfigurationReason = ReasonInAR
}
