using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums.RolePermission;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.RolePermissionAggregate;

/// <summary>
/// One set of action flags granted to a role on a single app module.
/// </summary>
public class Permission : BaseEntity, IAggregateRoot
{
    /// <summary>
    /// A new permission allows viewing by default and no other action.
    /// </summary>
    public bool IsView { get; set; } = true;

    public bool IsCreate { get; set; }

    public bool IsUpdate { get; set; }

    public bool IsDelete { get; set; }

    public bool IsImport { get; set; }

    /// <summary>
    /// A property to indicate if this permission is for Approval
    /// </summary>
    public bool IsApprove { get; set; }

    /// <summary>
    /// Defaults to the narrowest visibility, where a user sees only their own profile.
    /// </summary>
    public PermissionVisibilityLevel VisibilityLevel { get; set; } = PermissionVisibilityLevel.OnlyMyProfile;

    /// <summary>
    /// Required key, so each permission belongs to exactly one role.
    /// </summary>
    public Guid RoleId { get; set; }

    public Role Role { get; set; } = null!;

    /// <summary>
    /// The id of the "App Module" this permission applies to
    /// 
    /// <code>
    ///   Explaination of what this means: 
    ///     Each App Module has an Id that indicates this App Module
    ///     now this Guid is for the Permission. so the permission must be about SOME APP MODULE
    /// </code>
    /// </summary>
    [ForeignKey(nameof(Id))]
    public Guid AppModuleId { get; set; }

    public AppModule AppModule { get; set; } = null!;
}
