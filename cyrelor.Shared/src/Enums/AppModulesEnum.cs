namespace cyrelor.Shared.Enums;

/// <summary>
/// Values are explicit, so a module keeps its number even if members are reordered.
/// </summary>
public enum AppModulesEnum
{
  InsuranceARD1 = 0,
  InsuranceARD2 = 1,
  PaymentValidations = 2,
  Credentialing = 3,
  Enrollment = 4,
  PreAuthorization = 5,
  MedicalCoding = 6,
  ClaimProcessing = 7,
  PaymentPosting = 8,
  PatientARManagement = 9,
  AppealsProcessing = 10,
  MVAArbitrationAndLitigation = 11,
  AR_D1_INS = InsuranceARD1,
  AR_D2_INS = InsuranceARD2,
  AR_D1_PAT = PatientARManagement,
  /// <summary>
  /// Other names the claim repository gives the two insurance AR divisions.
  /// </summary>
  Clinical_AR = InsuranceARD1,
  Insurance_AR = InsuranceARD2,
  Department1 = InsuranceARD1,
  Department2 = InsuranceARD2,
  /// <summary>
  /// Tabs and filters ClaimService names.
  /// </summary>
  CompletedClaims = 12,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  D1 = InsuranceARD1,
  D2 = InsuranceARD2,
  PersonalPlace = InsuranceARD1,
  ImportedClaim = InsuranceARD2
}
