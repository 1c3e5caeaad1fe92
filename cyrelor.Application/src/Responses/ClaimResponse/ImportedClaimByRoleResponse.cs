/*
 * Record naming a role, with a nullable RoleId and its import time held as text.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public record ImportedClaimByRoleResponse
    {
        public Guid? RoleId { get; init; }
        public string Role { get; init; }
        public string ImportedAt { get; init; }
    }
}
