/*
 * One billed service on a claim: date, place of service, CPT code, up to four modifiers, units,
 * and the charge, payment and balance amounts. Every field is nullable, so a line can be stored
 * with partial data.
 */
namespace cyrelor.Domain.Entities.ClaimAggregate
{
    public class ServiceLine : BaseEntity, IAggregateRoot
    {
        public DateTime? CreatedDate { get; set; }

        public DateTime? DateOfService { get; set; }

        public string? POS { get; set; }

        public string? CPT { get; set; }

        /// <summary>
        /// Units is text, so it must be parsed before any arithmetic.
        /// </summary>
        public string? Units { get; set; }

        public string? MOD1 { get; set; }

        public string? MOD2 { get; set; }

        public string? MOD3 { get; set; }

        public string? MOD4 { get; set; }

        /// <summary>
        /// Amounts use decimal, which keeps money values free of binary rounding.
        /// </summary>
        public decimal? ChargeAmount { get; set; }

        public decimal? MER { get; set; }

        public decimal? InsurancePayment { get; set; }

        public decimal? PatientPayment { get; set; }

        public decimal? TotalPayment { get; set; }

        public decimal? PatientBalance { get; set; }

        public decimal? InsuranceBalance { get; set; }

        public decimal? TotalBalance { get; set; }

        public long? PrimaryClaimId { get; set; }

        public string? ChargeId { get; set; }

        /// <summary>
        /// Linked to its claim only by this nullable id, with no navigation property.
        /// </summary>
        public Guid? ClaimId { get; set; }
    }
}
