/*
 * Holds one billing claim as a flat record of plain get/set properties: practice and provider
 * names, patient and guarantor details, primary and secondary payer data, diagnosis and procedure
 * codes, charge, payment and balance amounts, and aging values. It also links the claim to its
 * configuration status and reason, transferred department, resolutive and actionable steps, and
 * follow-up assignment. It holds its assignments, notes, remarks, service lines and transfer
 * history as collections. Nothing in the class computes or checks one field from another, so
 * whoever fills it must set totals, balances and aging values consistently.
 */
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class Claim : BaseEntity, IAggregateRoot
{
    public Claim()
    {
    }

    /// <summary>
    /// Integer claim number, kept apart from the payer-specific PrimaryClaimID and
    /// SecondaryClaimID, which are nullable longs.
    /// </summary>
    public int ClaimID { get; set; }
    public string ZipCode { get; set; }
    public string PracticeName { get; set; }
    public string PracticeDivision { get; set; }

    /// <summary>
    /// Payer type as free text. The Guid PayerTypeId further down is a separate field, and nothing
    /// in this class keeps the two in step.
    /// </summary>
    public string PayerType { get; set; }

    public string BillingProvider { get; set; }
    public string RenderingProvider { get; set; }
    public string ServicingProvider { get; set; }
    public string ReferringProvider { get; set; }
    public string LocationName { get; set; }
    public string POS { get; set; }
    public string PatientName { get; set; }
    public string AccountType { get; set; }
    public string SecondaryAccountStatus { get; set; }
    public string ReferralSource { get; set; }
    public string GuarantorName { get; set; }
    public string ChartNumber { get; set; }
    public string PatientPreferredPhoneNumber { get; set; }
    public DateTime? PatientDateOfBirth { get; set; }
    public string PatientGender { get; set; }
    public string PatientEmail { get; set; }
    public string ResponsiblePayer { get; set; }
    public string ResponsiblePayerPhoneNumber { get; set; }
    public string PrimaryPayerName { get; set; }
    public string PrimaryPayerPhoneNumber { get; set; }
    public string PrimaryPayerType { get; set; }
    /// <summary>
    /// Marked string?, so these are the primary payer fields declared as possibly null, unlike
    /// PrimaryPayerName, PrimaryPayerPhoneNumber and PrimaryPayerType above.
    /// </summary>
    public string? PrimaryPayerClass { get; set; }
    public string? PrimaryPayerGroupName { get; set; }
    public string? PrimaryPayerGroupNumber { get; set; }
    public string? PrimaryInsuranceID { get; set; }
    public string PrimarySubscriberName { get; set; }
    public string SecondaryPayerName { get; set; }
    public string SecondaryPayerPhoneNumber { get; set; }
    public string? SecondaryPayerType { get; set; }
    public string? SecondaryPayerClass { get; set; }
    public string? SecondaryPayerGroupName { get; set; }
    public string? SecondaryPayerGroupNumber { get; set; }
    public string? SecondaryInsuranceID { get; set; }
    public string SecondarySubscriberName { get; set; }
    public string SecondaryBilled { get; set; }
    public string ChargeID { get; set; }
    public string? Appeal { get; set; }
    public DateTime? DateOfService { get; set; }
    public DateTime? CreatedDate { get; set; }
    public string DiagnosisCode1 { get; set; }
    public string? DiagnosisCode2 { get; set; }
    public string? DiagnosisCode3 { get; set; }
    public string? DiagnosisCode4 { get; set; }
    public string ProcedureCode { get; set; }
    public int? Units { get; set; }
    public string? Modifier1 { get; set; }
    public string? Modifier2 { get; set; }
    public string? Modifier3 { get; set; }
    public string? Modifier4 { get; set; }
    /// <summary>
    /// ChargeAmount, TotalPayment and InsuranceBalance are non-nullable decimals and read 0 when
    /// never set, while the other amounts stay null. No property here derives one amount from
    /// another; for example, TotalPayment is not computed from InsurancePayment plus
    /// PatientPayment.
    /// </summary>
    public decimal ChargeAmount { get; set; }
    public decimal? Adjustment { get; set; }
    public decimal? PatientResponsibility { get; set; }
    /// <summary>
    /// Held as text, unlike the decimal amounts beside it, so it must be parsed before any
    /// arithmetic.
    /// </summary>
    public string? WriteOff { get; set; }
    public decimal? InsurancePayment { get; set; }
    public decimal? PatientPayment { get; set; }
    public decimal TotalPayment { get; set; }
    public decimal? OverPayment { get; set; }
    public decimal InsuranceBalance { get; set; }
    public decimal? PatientBalance { get; set; }
    public decimal? TotalBalance { get; set; }
    /// <summary>
    /// These two aging strings sit beside a similarly named pair, ARAgingByCreatedDate and
    /// ARAgingByServiceDate. Each is set on its own, and none is computed from DateOfService or
    /// CreatedDate.
    /// </summary>
    public string ARAgeByCreatedDate { get; set; }
    public string ARAgeByServiceDate { get; set; }
    public string ARType { get; set; }
    public string? SalesRep { get; set; }
    public long? PrimaryClaimID { get; set; }
    public string? PrimaryLatestClaimNote { get; set; }
    public string? PrimaryLatestClaimNoteUser { get; set; }
    public DateTime? PrimaryLatestClaimNoteDate { get; set; }
    public long? SecondaryClaimID { get; set; }
    public string? SecondaryLatestClaimNote { get; set; }
    public string? SecondaryLatestClaimNoteUser { get; set; }
    public DateTime? SecondaryLatestClaimNoteDate { get; set; }
    public decimal? AgingBucket { get; set; }
    public decimal? MER { get; set; }
    public string? ServiceType { get; set; }
    public string? AssignedMember { get; set; }
    public string? Status { get; set; }
    public string? StatusCode { get; set; }
    public Guid CreatedBy { get; set; }
    public Guid UpdatedBy { get; set; }
    public string? ClaimType { get; set; }
    /// <summary>
    /// Starts as an empty list so lines can be added at once. Notes, Remarks, ClaimAssignments and
    /// ClaimTransferHistory have no initializer and are null until loaded or assigned.
    /// </summary>
    public List<ServiceLine> ServiceLines { get; set; } = new List<ServiceLine>();
    public Guid? RuleID { get; set; }
    public Guid? NetworkId { get; set; }
    public Guid? PayerTypeId { get; set; }

    /// <summary>
    /// RVU values, the expected and Medicare amounts, their percentages, and the statement and
    /// aging dates are all strings, so they must be parsed before being compared or summed.
    /// </summary>
    public string TotalRVU { get; set; }
    public string WorkRVU { get; set; }
    public string ExpectedAmount { get; set; }
    public string PercentageOfExpected { get; set; }
    public string MedicareAllowedAmount { get; set; }
    public string PercentageOfMedicare { get; set; }
    public string LastStatementDate { get; set; }
    public string InsuranceAgingDate { get; set; }
    public string PatientAgingDate { get; set; }
    public string ARAgingByCreatedDate { get; set; }
    public string ARAgingByServiceDate { get; set; }
    public List<ClaimAssignment>? ClaimAssignments { get; set; }

    public int? FollowUPAlertDays { get; set; }
    public int? RiskFactor { get; set; }
    [ForeignKey("ClaimConfigurationReasonId")]
    public Guid? ClaimConfigurationReasonId { get; set; }
    /// <summary>
    /// Reason record that ClaimConfigurationReasonId refers to. Both the reason and status keys are
    /// nullable, so a claim can carry either one without the other.
    /// </summary>
    public ClaimConfigurationReason? ClaimConfigurationReason { get; set; }
    /// <summary>
    /// Marks the key that goes with the ClaimConfigurationStatus navigation below; the attribute
    /// names that navigation, so the relationship mapping should be checked before
    /// renaming either side.
    /// </summary>
    [ForeignKey("ClaimConfigurationStatus")]
    public Guid? ClaimConfigurationStatusId { get; set; }
    public ClaimConfigurationStatus ClaimConfigurationStatus { get; set; }
    public Guid? TransferredDepartmentId { get; set; }
    /// <summary>
    /// Department the claim was transferred to, typed as AppModule. The AppModule reference further
    /// down is a separate link with its own key.
    /// </summary>
    public AppModule TransferredDepartment { get; set; }
    [ForeignKey("Id")]
    public Guid? ResolutiveStepId { get; set; }
    public ResolutiveStep ResolutiveStep { get; set; }

    public ICollection<Note> Notes { get; set; }
    [ForeignKey("Id")]
    public Guid? ClaimFollowUpAssignmentId { get; set; }
    public ClaimFollowUpAssignment ClaimFollowUpAssignment { get; set; }
    public ICollection<Remark> Remarks { get; set; }
    public UserCompletedClaim UserCompletedClaim { get; set; }
    public AppModule AppModule { get; set; }
    [ForeignKey("Id")]
    public Guid? AppModuleId { get; set; }
    [ForeignKey("Id")]
    public Guid? ActionAbleStepId { get; set; }
    public ActionableStep ActionAbleStep { get; set; }
    public string? PlaceOfService { get; set; }
    public string State { get; set; }
    public List<ClaimTransferHistory>? ClaimTransferHistory { get; set; }
    /// <summary>
    /// Enum-typed status, separate from the Status and StatusCode strings and from the
    /// ClaimConfigurationStatus link; setting one leaves the others unchanged.
    /// </summary>
    public Shared.Enums.ClaimStatusEnum ClaimStatus { get; set; }
    /// <summary>
    /// Columns ClaimService searches by; no import fills them yet.
    /// </summary>
    public string? PONFacilityName { get; set; }
    public string? AssessmentName { get; set; }
    public decimal? Claim_Total_Secondary_Payer_Paid_Amount { get; set; }
    public decimal? Claim_Total_Tertiary_Payer_Paid_Amount { get; set; }
    public decimal? EstimatedInsurance { get; set; }
    public decimal? EstimatedPatient { get; set; }
    public string? ServiceFacilityNPINumber { get; set; }
    public string? BilledCptCodeDescription { get; set; }
    public DateTime? AgingDueDate { get; set; }
    public decimal? RetractionRate { get; set; }
    public decimal? DirectPayment { get; set; }
}
