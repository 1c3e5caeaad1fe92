/*
 * Holds approval claim rows with total and per-state counts; each count defaults to zero, and
 * Claims may be null.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public class ApprovalClaimResponse : BaseResponse
    {
        public List<ApprovalClaim>? Claims { get; set; }
        public int TotalClaims { get; set; } = 0;
        public int Requested { get; set; } = 0;
        public int Reported { get; set; } = 0;
        public int Completed { get; set; } = 0;
    }
}
