using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.BackgroundJob;

/// <summary>
/// A daily item cap for one role in one app module, with audit fields.
/// </summary>
public class PerDayCapacity : BaseEntity, IAggregateRoot, IAuditableEntity
{
    /// <summary>
    /// Maximum number of items allowed per day for this capacity.
    /// </summary>
    public int Capacity { get; set; }

    /// <summary>
    /// Display name for this capacity setting.
    /// </summary>
    public string CapacityName { get; set; } = string.Empty;

    /// <summary>
    /// Whether this capacity setting is active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// CreatedById and RoleId are non-nullable, so a row cannot be saved without a creator, role
    /// and module.
    /// </summary>
    [ForeignKey("Id")]
    public Guid CreatedById { get; set; }

    public User CreatedBy { get; set; }

    public User UpdatedBy { get; set; }

    /// <summary>
    /// Null until the first update.
    /// </summary>
    [ForeignKey("Id")]
    public Guid? UpdatedById { get; set; }

    /// <summary>
    /// The navigations here are linked to their keys by convention, since the attributes on the
    /// keys all name "Id".
    /// </summary>
    public Role Role {  get; set; }

    [ForeignKey("Id")]
    public Guid RoleId { get; set; }

    public AppModule AppModule { get; set; }
    [ForeignKey("Id")]
    public Guid AppModuleId { get; set; }
}
