/*
 * Pairs arbitration claim rows with total, assigned, pending and resolved counts; the counts
 * default to zero and Claims may be null.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public class ArbitrationClaimsResponse : BaseResponse
    {
        public List<ArbitrationClaims>? Claims { get; set; }
        public int TotalClaims { get; set; } = 0;
        public int AssignedClaims { get; set; } = 0;
        public int PendingClaims { get; set; } = 0;
        public int ResolvedClaims { get; set; } = 0;
    }
}
