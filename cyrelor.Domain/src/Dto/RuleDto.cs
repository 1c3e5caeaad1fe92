using System;

namespace cyrelor.Domain.Dto
{
    /// <summary>
    /// Rule summary with the count and total balance of the claims it covers.
    /// </summary>
    public class RuleDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int TotalClaimsCount { get; set; }
        /// <summary>
        /// Decimal so summed money balances stay exact.
        /// </summary>
        public decimal TotalClaimsBalance { get; set; }
    }
}
