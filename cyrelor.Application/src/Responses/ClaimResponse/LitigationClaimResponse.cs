/*
 * LitigationClaim adds nothing to ClaimResponseBase, and LitigationClaimResponse wraps a list of
 * them with total, assigned, pending and resolved counts.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public class LitigationClaim : ClaimResponseBase
    {

    }
    public class LitigationClaimResponse
    {
        /// <summary>
        /// This list has no initializer, so it is null until it is set.
        /// </summary>
        public List<LitigationClaim> Claims { get ; set ; }
        public int TotalClaims { get ; set ; }
        public int AssignedClaims { get ; set ; }
        public int PendingClaims { get ; set ; }
        public int ResolvedClaims { get ; set ; }
    }
}
