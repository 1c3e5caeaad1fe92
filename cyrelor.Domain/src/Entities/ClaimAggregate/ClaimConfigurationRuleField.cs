/*
 * Names a field that rule conditions can test, owns the list of values offered for it, and may be
 * tied to an app module through ModuleId.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class ClaimConfigurationRuleField : BaseEntity, IAggregateRoot
{
    public Guid Id { get; set; }
    public string FieldName { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until loaded or assigned.
    /// </summary>
    public ICollection<ClaimConfigurationRuleFieldValue> ClaimConfigurationRuleFieldValues { get; set; }
    public Guid? ModuleId { get; set; }
    [ForeignKey("ModuleId")]
    public AppModule AppModule { get; set; }
}
