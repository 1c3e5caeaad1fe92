/*
 * One condition row of a ClaimConfigurationRule, pairing a rule field key with a field value key
 * and an operation; the start and end flags and DisplayOrder place it among the rule's other rows.
 */
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;
public class ClaimConfigurationRuleDetail : BaseEntity, IAggregateRoot
{
    public Guid ClaimConfigurationRuleFieldId { get; set; }
    public Guid ClaimConfigurationRuleFieldValueId { get; set; }
    public string Operation { get; set; }
    public string? LogicalOperator { get; set; }
    public bool IsConditionStart { get; set; }
    public bool IsConditionEnd { get; set; }
    /// <summary>
    /// Order among a rule's details is held only as this number, and the class does not enforce
    /// unique or contiguous values.
    /// </summary>
    public int DisplayOrder { get; set; }
    [ForeignKey("Id")]
    public Guid ClaimConfigurationRuleId { get; set; }
    public Guid CreatedByID { get; set; }
    public Guid? UpdatedByID { get; set; }

}
