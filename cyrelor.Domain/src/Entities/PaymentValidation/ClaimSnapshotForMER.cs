/*
 * Stores a claim snapshot used for MER calculation, with the same kind of practice, patient, payer
 * and charge data as ARModel but typed values: DateTime? for dates, decimal for money, integer and
 * long IDs. Each snapshot owns a list of MERServiceLine rows that point back to it through
 * ClaimId. AppliedFeeScheduleRule exists only in memory and is not stored.
 */
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Shared.Abstractions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.PaymentValidation
{
    public class ClaimSnapshotForMER : BaseEntity, IAggregateRoot
    {
        /// <summary>
        /// An integer claim number separate from the entity's own key; the primary and secondary
        /// claim IDs below are long?.
        /// </summary>
        public int ClaimID { get; set; }
        public string? ZipCode { get; set; }
        public string? PracticeName { get; set; }
        public string? PracticeDivision { get; set; }
        public string? PayerType { get; set; }
        public string? BillingProvider { get; set; }
        public string? RenderingProvider { get; set; }
        public string? ServicingProvider { get; set; }
        public string? ReferringProvider { get; set; }
        public string? LocationName { get; set; }
        public string? POS { get; set; }
        public string? PatientName { get; set; }
        public string? AccountType { get; set; }
        public string? SecondaryAccountStatus { get; set; }
        public string? ReferralSource { get; set; }
        public string? GuarantorName { get; set; }
        public string? ChartNumber { get; set; }
        public string? PatientPreferredPhoneNumber { get; set; }
        public DateTime? PatientDateOfBirth { get; set; }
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
        /// <summary>
        /// Typed long? here, whereas ARModel and MERServiceLine keep the charge ID as a string.
        /// </summary>
        public long? ChargeID { get; set; }
        public string? Appeal { get; set; }
        public DateTime? DateOfService { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string? DiagnosisCode1 { get; set; }
        public string? DiagnosisCode2 { get; set; }
        public string? DiagnosisCode3 { get; set; }
        public string? DiagnosisCode4 { get; set; }
        public string? ProcedureCode { get; set; }
        public int? Units { get; set; }
        public string? Modifier1 { get; set; }
        public string? Modifier2 { get; set; }
        public string? Modifier3 { get; set; }
        public string? Modifier4 { get; set; }
        /// <summary>
        /// Non-nullable, so an unset charge amount reads as 0 rather than missing; TotalPayment and
        /// InsuranceBalance behave the same.
        /// </summary>
        public decimal ChargeAmount { get; set; }
        public decimal? Adjustment { get; set; }
        public decimal? PatientResponsibility { get; set; }
        /// <summary>
        /// The only money-like field here still kept as a string.
        /// </summary>
        public string? WriteOff { get; set; }
        public decimal? InsurancePayment { get; set; }
        public decimal? PatientPayment { get; set; }
        public decimal TotalPayment { get; set; }
        public decimal? OverPayment { get; set; }
        public decimal InsuranceBalance { get; set; }
        public decimal? PatientBalance { get; set; }
        public decimal? TotalBalance { get; set; }
        public string? ARAgeByCreatedDate { get; set; }
        public string? ARAgeByServiceDate { get; set; }
        public string? ARType { get; set; }
        public string? SalesRep { get; set; }
        public long? PrimaryClaimID { get; set; }
        public string? PrimaryLatestClaimNote { get; set; }
        public string? PrimaryLatestClaimNoteUser { get; set; }
        public DateTime? PrimaryLatestClaimNoteDate { get; set; }
        public long? SecondaryClaimID { get; set; }
        public string? SecondaryLatestClaimNote { get; set; }
        public string? SecondaryLatestClaimNoteUser { get; set; }
        public DateTime? SecondaryLatestClaimNoteDate { get; set; }
        /// <summary>
        /// Decimal here, while ARModel uses int? for its aging bucket.
        /// </summary>
        public decimal? AgingBucket { get; set; }
        public decimal? MER { get; set; }
        public string? ServiceType { get; set; }
        public string? AssignedMember { get; set; }
        public string? Status { get; set; }
        public string? StatusCode { get; set; }
        /// <summary>
        /// Non-nullable, so both audit IDs read as Guid.Empty when unset, unlike the nullable
        /// RuleID, NetworkId and PayerTypeId below.
        /// </summary>
        public Guid CreatedBy { get; set; }
        public Guid UpdatedBy { get; set; }
        public string? ClaimType { get; set; }
        public Guid? RuleID { get; set; }
        public Guid? NetworkId { get; set; }
        public Guid? PayerTypeId { get; set; }
        /// <summary>
        /// These RVU, expected, Medicare and aging-date fields remain strings, matching the
        /// same-named fields in ARModel.
        /// </summary>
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
        /// <summary>
        /// Follow-up alert days and risk factor have no counterpart in ARModel.
        /// </summary>
        public int? FollowUPAlertDays { get; set; }
        public int? RiskFactor { get; set; }
        public string? State { get; set; }
        public string? PlaceOfService { get; set; }

        /// <summary>
        /// Marked NotMapped, so the value is lost whenever the snapshot is reloaded; it starts as
        /// an empty string.
        /// </summary>
        [NotMapped]
        public string AppliedFeeScheduleRule { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty; each line's ClaimId and Claim tie it back to this snapshot.
        /// </summary>
        public List<MERServiceLine> ServiceLines { get; set; } = new List<MERServiceLine>();

    }
}
