using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.RolePermissionAggregate;

/// <summary>
/// Application module stored in the AppModules table; modules form a tree through ParentId and
/// Children.
/// </summary>
[Table("AppModules")]
public class AppModule : BaseEntity, IAggregateRoot
{
    /// <summary>
    /// Title of the module
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Rule id of this module
    /// </summary>
    public Guid RuleId { get; set; } = Guid.Empty;

    /// <summary>
    /// Payer type id of this module
    /// </summary>
    public Guid PayerTypeId { get; set; } = Guid.Empty;

    /// <summary>
    /// Indicates if this module is active
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Default index of this module
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Parent Id of this module
    /// </summary>
    public Guid? ParentId { get; set; }

    public string GroupName { get; set; } = "";
    
    public string Abbreviation { get; set; } = "";

    public bool IsMainModule { get; set; }

    public string? PrimaryColor { get; set; }

    public string? SecondaryColor { get; set; }

    public string? PrimaryLight { get; set; }

    public bool ChildsInTabs { get; set; }

    public bool IsTab { get; set; }

    public bool BothHide { get; set; }

    public bool IsClaimRelated { get; set; }
    /// <summary>
    /// ParentModule and Children are the two ends of the self-reference on ParentId, and a null
    /// ParentId marks a root module.
    /// </summary>
    [ForeignKey(nameof(ParentId))]
    public virtual AppModule? ParentModule { get; set; }

    /// <summary>
    /// Roles and users reach this module through join entities rather than direct collections.
    /// </summary>
    public virtual ICollection<RoleAppModule> RoleAppModules { get; set; } = [];

    public virtual ICollection<UserAppModule> UserAppModules { get; set; } = [];

    public ICollection<Permission> Permissions { get; set; } = [];

    /// <summary>
    /// Teams starts null rather than empty, so code reading it before it is loaded or set must
    /// check for null.
    /// </summary>
    public ICollection<TeamAppModule> Teams { get; set; } = null!;
    /// <summary>
    /// A list of Children related to an appModule
    /// </summary>
    public virtual ICollection<AppModule> Children { get; set; } = [];
}
