/*
 * Per-user summary of assigned, worked and pending claim counts, alongside the user's id, name and
 * assignment time.
 */
namespace cyrelor.Domain.Dto
{
    public class AssignedClaimByUserDto
    {
        public int AssignedClaimsCount { get; set; }
        public int WorkedClaimsCount { get; set; }
        public int PendingClaimsCount { get; set; }


        public Guid? AssignedUserId { get; set; }
        public string? AssignedUserName { get; set; }
        /// <summary>
        /// AssignedAt is a string, so the time arrives here already formatted as text.
        /// </summary>
        public string? AssignedAt { get; set; }
    }
}
