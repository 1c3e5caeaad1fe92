/*
 * One condition inside a workload rule: it targets a claim configuration field and compares it by
 * Operation against a predefined value, a min/max range or free text.
 */
using cyrelor.Domain.Entities.ClaimAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.Admin
{
    public class WorkLoadManagementRuleDetail : BaseEntity, IAggregateRoot
    {
        public Guid Id { get; set; }
        public ClaimConfigurationRuleField ClaimConfigurationRuleField { get; set; }
        public Guid ClaimConfigurationRuleFieldId { get; set; }
        public ClaimConfigurationRuleFieldValue ClaimConfigurationRuleFieldValue { get; set; }
        /// <summary>
        /// Nullable, so a detail can exist without a predefined value and rely on the string fields
        /// below.
        /// </summary>
        public Guid? ClaimConfigurationRuleFieldValueId { get; set; }

        /// <summary>
        /// Range bounds are stored as strings, so any numeric or date comparison needs parsing
        /// first.
        /// </summary>
        public string? MinRangeValue { get; set; }
        public string? MaxRangeValue { get; set; }
        public string? OtherFieldValue { get; set; }
        public string Operation { get; set; }

        /// <summary>
        /// Nullable operator that combines this detail with its neighbours; DisplayOrder fixes
        /// their sequence.
        /// </summary>
        public string? LogicalOperator { get; set; }

        public int DisplayOrder { get; set; }

        [ForeignKey("Id")]
        public Guid WorkLoadManagementRuleId { get; set; }

        public Guid CreatedByID { get; set; }

        public Guid? UpdatedByID { get; set; }

    }
}
