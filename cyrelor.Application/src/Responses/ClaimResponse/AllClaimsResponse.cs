/*
 * Carries a list of claim rows with count, amount and KPI figures for one response. Nothing here
 * computes them, so every figure stays zero until it is assigned.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public class AllClaimsResponse : BaseResponse
    {
        /// <summary>
        /// May be null, so check it before iterating.
        /// </summary>
        public List<AllClaims>? Claims { get; set; }
        public int TotalClaims { get; set; } = 0;
        public int AssignedClaims { get; set; } = 0;
        public int PendingClaims { get; set; } = 0;
        public int ResolvedClaims { get; set; } = 0;
        public int CompletedClaims { get; set; } = 0;

        public int WorkedClaims { get; set; } = 0;
        public int LastImportedClaims { get; set; } = 0;
        public int ClaimsByAgingBucket { get; set; } = 0;
        /// <summary>
        /// This is the only decimal figure; the other figures are int counts or rates.
        /// </summary>
        public decimal OutstandingARAmount { get; set; } = 0;
        public int ResolutionRate { get; set; } = 0;
        public int TotalClaimsKPI { get; set; } = 0;
        public int ImportedClaimsKPI { get; set; } = 0;
        public int AssignedClaimsKPI { get; set; } = 0;
        public int PendingClaimsKPI { get; set; } = 0;
        public int WorkedClaimsKPI { get; set; } = 0;
        public int CompletedClaimsKPI { get; set; } = 0;
    }
}
