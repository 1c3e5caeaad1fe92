using System.ComponentModel.DataAnnotations.Schema;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.RolePermissionAggregate;

/// <summary>
/// Named role that groups permissions, assigned users and allowed app modules.
/// </summary>
public class Role : BaseEntity, IAggregateRoot
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Permissions and Users have no initializer, so they stay null until loaded or set.
    /// </summary>
    public ICollection<Permission>? Permissions { get; set; }

    public ICollection<User>? Users { get; set; }

    public virtual ICollection<RoleAppModule> AssignedRoleAppModules { get; set; } = [];

    /// <summary>
    /// Nullable creator key, so a role may have no recorded creator.
    /// </summary>
    [ForeignKey(nameof(CreatedBy))]
    public Guid? CreatedById { get; set; }

    public User? CreatedBy { get; set; }

    /// <summary>
    /// In case of providers it should be a given number from ui, in case of claimer it should be a given number from configurability and less than the one from ui
    /// </summary>
    public int? PerDayClaimCapcacity { get; set; }
}
