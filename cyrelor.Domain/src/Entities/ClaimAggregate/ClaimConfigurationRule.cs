/*
 * Represents a rule tied to a payer type, made up of ClaimConfigurationRuleDetail conditions, with
 * links to its creator, its updater and an app module.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;
public class ClaimConfigurationRule : BaseEntity, IAggregateRoot
{
    public string Rule { get; set; }
    [ForeignKey("Id")]
    public Guid? CreatedById { get; set; }
    public Guid PayerTypeId { get; set; }
    public User CreatedBy { get; set; }
    [ForeignKey("Id")]
    public Guid? UpdateById { get; set; }
    [ForeignKey("UpdateById")]
    public User UpdatedBy { get; set; }
    /// <summary>
    /// Starts as an empty list, so details can be added before the rule is saved without a null
    /// check.
    /// </summary>
    public ICollection<ClaimConfigurationRuleDetail> ClaimConfigurationRuleDetail { get; set; } = new List<ClaimConfigurationRuleDetail>();
    public AppModule AppModule { get; set; }
    [ForeignKey("Id")]
    public Guid? AppModuleId { get; set; }
}
