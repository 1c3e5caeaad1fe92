/*
 * One selectable value of a ClaimConfigurationRuleField, joined to its field through FieldId and
 * to an app module through ModuleId, and carrying the user payer types assigned to it.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;
public class ClaimConfigurationRuleFieldValue : BaseEntity, IAggregateRoot
{
    public Guid Id { get; set; }
    [ForeignKey("Id")]
    public Guid? FieldId { get; set; }
    public string FieldValue { get; set; }
    public Guid? CreatedById { get; set; }
    public User CreatedBy { get; set; }

    [ForeignKey("FieldId")]
    public ClaimConfigurationRuleField ClaimConfigurationRuleField { get; set; }
    public Guid? ModuleId { get; set; }
    [ForeignKey("ModuleId")]
    public AppModule AppModule { get; set; }
    /// <summary>
    /// Nullable flag, so a value may be marked neither active nor inactive.
    /// </summary>
    public bool? IsActive { get; set; }
    /// <summary>
    /// Starts as an empty list and is virtual, so EF Core lazy-loading proxies, where enabled, can
    /// override it.
    /// </summary>
    public virtual ICollection<UserAggregate.UserPayerType> AssignedUserPayerTypes { get; set; } = new List<UserAggregate.UserPayerType>();
}
