/*
 * Join entity that pairs a UserId with a TeamId, so one user can belong to many teams and one team
 * can hold many users.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.RolePermissionAggregate
{
    public class UserTeam : BaseEntity, IAggregateRoot
    {
        public Guid UserId { get; set; }

        public User User { get; set; } = null!;

        public Guid TeamId { get; set; }

        public Team Team { get; set; } = null!;
    }
}
