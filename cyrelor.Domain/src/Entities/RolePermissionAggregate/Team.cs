/*
 * Entity for a named group of users with an optional creator; UserTeam rows attach users and
 * TeamAppModule rows attach app modules.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.RolePermissionAggregate;

public class Team : BaseEntity, IAggregateRoot
{
    public string Name { get; set; } = null!;
    [ForeignKey(nameof(CreatedBy))]
    public Guid? CreatedById { get; set; }

    public User? CreatedBy { get; set; }

    /// <summary>
    /// Both collections start null, so load or assign them before enumerating.
    /// </summary>
    public ICollection<UserTeam>? UserTeams { get; set; } = null!;

    public ICollection<TeamAppModule>? Modules { get; set; } = null!;
}
