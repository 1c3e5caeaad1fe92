/*
 * A mutable container that pairs one ImportClaimCounts totals record with a list of per-user
 * AssignedClaimsByUserResponse entries.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public class AssignedClaimsByUserResponses
    {
        public ImportClaimCounts ImportedClaimsCount { get; set; }
        /// <summary>
        /// The list starts empty, so callers can add to it without a null check, while
        /// ImportedClaimsCount has no default and starts null.
        /// </summary>
        public ICollection<AssignedClaimsByUserResponse> AssignedClaimsByUserResponseList { get; init; } = new List<AssignedClaimsByUserResponse>();
    }

    /// <summary>
    /// Nothing in this record requires AssignedClaims plus UnAssignedClaims to equal TotalClaims.
    /// </summary>
    public record ImportClaimCounts
    {
        public int AssignedClaims { get; set; }
        public int TotalClaims { get; set; }
        public int UnAssignedClaims { get; set; }
    }
}
