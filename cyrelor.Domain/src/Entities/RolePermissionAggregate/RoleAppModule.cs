using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.RolePermissionAggregate;

/// <summary>
/// Join row between a role and an app module; both keys are nullable, so a row may reference only
/// one side.
/// </summary>
public class RoleAppModule : BaseEntity, IAggregateRoot
{
    /// <summary>
    /// Allowed role id associated to the current user
    /// </summary>
    public Guid? RoleId { get; set; }

    public Role? Role { get; set; }

    /// <summary>
    /// Allowed app module id associated to the current user
    /// </summary>
    public Guid? AppModuleId { get; set; }

    public AppModule? AppModule { get; set; }
}
