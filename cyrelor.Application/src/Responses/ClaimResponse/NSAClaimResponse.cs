/*
 * NSAClaim inherits ClaimResponseBase unchanged, and NSAClaimResponse holds a list of them plus
 * total, assigned, pending and reassigned counts.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public class NSAClaim : ClaimResponseBase
    {

    }
    public class NSAClaimResponse
    {
        public List<NSAClaim> Claims { get ; set ; }
        public int TotalClaims { get; set; }
        public int AssignedClaims { get; set; }
        public int PendingClaims { get; set; }
        /// <summary>
        /// This response carries a reassigned count where the litigation and MVA responses carry a
        /// resolved count.
        /// </summary>
        public int ReAssignedClaims { get; set; }
    }
}
