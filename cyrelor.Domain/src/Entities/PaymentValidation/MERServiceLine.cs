/*
 * Holds one service line of a MER claim snapshot: dates, place of service, CPT, units and up to
 * four modifiers, then charge, MER, payment and balance amounts. Each line belongs to one
 * ClaimSnapshotForMER through ClaimId, and the snapshot lists it in ServiceLines.
 */
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.PaymentValidation
{
    public class MERServiceLine : BaseEntity, IAggregateRoot
    {
        /// <summary>
        /// Non-nullable here, although the snapshot's CreatedDate and DateOfService are nullable.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public DateTime DateOfService { get; set; }

        public string? POS { get; set; }
        public string? CPT { get; set; }
        /// <summary>
        /// Units is text on the line but int? on the snapshot.
        /// </summary>
        public string? Units { get; set; }
        public string? MOD1 { get; set; }
        public string? MOD2 { get; set; }
        public string? MOD3 { get; set; }
        public string? MOD4 { get; set; }

        public decimal? ChargeAmount { get; set; }
        public decimal? MER { get; set; }
        public decimal? InsurancePayment { get; set; }
        public decimal? PatientPayment { get; set; }
        public decimal? TotalPayment { get; set; }
        public decimal? PatientBalance { get; set; }
        public decimal? InsuranceBalance { get; set; }
        public decimal? TotalBalance { get; set; }

        public long? PrimaryClaimId { get; set; }

        [ForeignKey("Id")]
        public Guid ClaimId { get; set; }

        /// <summary>
        /// A string, while the snapshot stores ChargeID as long?.
        /// </summary>
        public string? ChargeId { get; set; }

        /// <summary>
        /// null! only silences the nullable warning; Claim is null until it is assigned or loaded.
        /// </summary>
        public ClaimSnapshotForMER Claim { get; set; } = null!;
    }

}
