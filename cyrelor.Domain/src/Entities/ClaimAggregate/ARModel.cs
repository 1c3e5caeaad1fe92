/*
 * Holds one accounts-receivable row for a claim charge: practice and provider names, patient and
 * guarantor details, primary and secondary payer data, diagnosis, procedure and modifier codes,
 * money amounts, aging values and the latest claim notes. Most values are kept as nullable
 * strings, including dates and money, so a row can be filled as raw text without parsing. A few
 * fields are typed: the patient birth date, the GUID references to creator, updater, payer type,
 * network and rule, the integer aging bucket and the decimal MER. The class is an aggregate root,
 * so it is loaded and saved on its own.
 */
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.ClaimAggregate
{
    /// <summary>
    /// Compared with ClaimSnapshotForMER, which stores charge dates as DateTime? and amounts as
    /// decimal, this row keeps the same kind of data as text, so any arithmetic or date comparison
    /// must parse these strings first.
    /// </summary>
    public class ARModel : BaseEntity, IAggregateRoot
    {
        public string? PracticeName { get; set; }
        public string? BillingProvider { get; set; }
        public string? RenderingProvider { get; set; }
        public string? ServicingProvider { get; set; }
        public string? ReferringProvider { get; set; }
        public string? LocationName { get; set; }
        public string? PatientName { get; set; }
        public string? AssignedMember { get; set; }
        public string? AccountType { get; set; }
        public string? AccountStatus { get; set; }
        public string? SecondaryAccountStatus { get; set; }
        public string? ReferralSource { get; set; }
        public string? GuarantorName { get; set; }
        public string? ChartNumber { get; set; }
        public string? PatientPreferredPhoneNumber { get; set; }
        /// <summary>
        /// This is the only patient field typed as a date; DateofService, CreatedDate and the
        /// claim-note dates below are plain strings.
        /// </summary>
        public DateTime? PatientDateofBirth { get; set; }
        public string? PatientGender { get; set; }
        public string? PatientEmail { get; set; }
        public string? ResponsiblePayer { get; set; }
        public string? ResponsiblePayerPhoneNumber { get; set; }
        public string? PrimaryPayerName { get; set; }
        public string? PrimaryPayerPhoneNumber { get; set; }
        public string? PrimaryPayerType { get; set; }
        public string? PrimaryPayerClass { get; set; }
        public string? PrimaryPayerGroupName { get; set; }
        public string? PrimaryPayerGroupNumber { get; set; }
        public string? PrimaryInsuranceID { get; set; }
        public string? PrimarySubscriberName { get; set; }
        public string? SecondaryPayerName { get; set; }
        public string? SecondaryPayerPhoneNumber { get; set; }
        public string? SecondaryPayerType { get; set; }
        public string? SecondaryPayerClass { get; set; }
        public string? SecondaryPayerGroupName { get; set; }
        public string? SecondaryPayerGroupNumber { get; set; }
        public string? SecondaryInsuranceID { get; set; }
        public string? SecondarySubscriberName { get; set; }
        public string? SecondaryBilled { get; set; }
        public string? ChargeID { get; set; }
        public string? Appeal { get; set; }
        /// <summary>
        /// Free text, not a DateTime; sorting these values compares characters, not calendar order.
        /// </summary>
        public string? DateofService { get; set; }
        public string? CreatedDate { get; set; }
        public string? DiagnosisCode1 { get; set; }
        public string? DiagnosisCode2 { get; set; }
        public string? DiagnosisCode3 { get; set; }
        public string? DiagnosisCode4 { get; set; }
        public string? ProcedureCode { get; set; }
        public string? Units { get; set; }
        public string? Modifier1 { get; set; }
        public string? Modifier2 { get; set; }
        public string? Modifier3 { get; set; }
        public string? Modifier4 { get; set; }
        /// <summary>
        /// Charge amount and the balance and payment fields after it are strings, so summing them
        /// needs a parse step that can fail on empty or non-numeric text.
        /// </summary>
        public string? ChargeAmount { get; set; }
        public string? Adjustment { get; set; }
        public string? PatientResponsibility { get; set; }
        public string? WriteOff { get; set; }
        public string? InsurancePayment { get; set; }
        public string? PatientPayment { get; set; }
        public string? TotalPayment { get; set; }
        public string? OverPayment { get; set; }
        public string? InsuranceBalance { get; set; }
        public string? PatientBalance { get; set; }
        public string? TotalBalance { get; set; }
        /// <summary>
        /// A second pair of similarly named aging fields, ARAgingByCreatedDate and
        /// ARAgingByServiceDate, appears further down; both pairs exist and are separate columns.
        /// </summary>
        public string? ARAgebyCreatedDate { get; set; }
        public string? ARAgebyServiceDate { get; set; }
        public string? ARType { get; set; }
        public string? SalesRep { get; set; }
        public string? PrimaryClaimID { get; set; }
        public string? PrimaryLatestClaimNote { get; set; }
        public string? PrimaryLatestClaimNoteUser { get; set; }
        public string? PrimaryLatestClaimNoteDate { get; set; }
        public string? SecondaryClaimID { get; set; }
        public string? SecondaryLatestClaimNote { get; set; }
        public string? SecondaryLatestClaimNoteUser { get; set; }
        public string? SecondaryLatestClaimNoteDate { get; set; }
        /// <summary>
        /// PlaceOfService near the end is a separate property; POS and PlaceOfService are not
        /// linked in this class.
        /// </summary>
        public string? POS { get; set; }

        /// <summary>
        /// Non-nullable, so a row built without setting it carries Guid.Empty; UpdatedBy below is
        /// nullable instead.
        /// </summary>
        public Guid CreatedBy { get; set; }

        public string? PracticeDivision { get; set; }
        public string? PayerType { get; set; }
        public Guid? PayerTypeId { get; set; }
        public Guid? NetworkId { get; set; }
        public Guid? UpdatedBy { get; set; }
        /// <summary>
        /// Integer bucket, while ClaimSnapshotForMER stores its AgingBucket as decimal?.
        /// </summary>
        public int? AgingBucket { get; set; }
        public decimal? MER { get; set; }
        /// <summary>
        /// The only string here with a default: a new row starts with an empty CPT rather than
        /// null.
        /// </summary>
        public string? CPT { get; set; } = string.Empty;
        public string? ClaimType { get; set; }
        /// <summary>
        /// Non-nullable Guid, so an unset rule reference reads as Guid.Empty, not null.
        /// </summary>
        public Guid RuleID { get; set; }
        public string? ServiceType { get; set; }
        public string? TotalRVU { get; set; }
        public string? WorkRVU { get; set; }
        public string? ExpectedAmount { get; set; }
        public string? PercentageOfExpected { get; set; }
        public string? MedicareAllowedAmount { get; set; }
        public string? PercentageOfMedicare { get; set; }
        public string? LastStatementDate { get; set; }
        public string? InsuranceAgingDate { get; set; }
        public string? PatientAgingDate { get; set; }
        public string? ARAgingByCreatedDate { get; set; }
        public string? ARAgingByServiceDate { get; set; }
        public string? PlaceOfService { get; set; }   
        public string? ZipCode { get; set; } 
        public string? State { get; set; }          

    }

}
