/*
 * Describes a created team: id, name, creation time and creator id, plus its user links as domain
 * entities.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;

namespace cyrelor.Application.Responses.Team
{
    public class CreateTeamResponse
    {
        public Guid Id { get; set; }
        public string? Name { get; set; } = null!;

        public DateTime CreatedAt { get; set; }
        public Guid CreatedById { get; set; }

        public ICollection<UserTeam>? TeamUsers { get; set; }
    }
}
