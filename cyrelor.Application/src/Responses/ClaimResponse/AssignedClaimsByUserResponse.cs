/*
 * Record of one user's assigned, pending and worked claim counts, with that user's id and name;
 * the id is nullable.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public record AssignedClaimsByUserResponse
    {
        public int AssignedClaimsCount { get; init; }
        public int PendingClaimsCount { get; init; }
        public int WorkedClaimsCount { get; init; }
        public Guid? AssignedUserId { get; init; }
        public string AssignedUserName { get; init; }
        /// <summary>
        /// This value is text rather than a DateTime, and nothing here parses or checks it.
        /// </summary>
        public string AssignedAt { get; init; }
    }
}
