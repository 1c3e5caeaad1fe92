/*
 * Describes one condition of a claim configuration rule: a field, an operation and a value, with
 * audit ids and timestamps.
 */
namespace cyrelor.Domain.Dto
{
    public class ClaimConfigurationRuleDetailDto
    {
        public Guid Id { get; set; }
        public Guid ClaimConfigurationRuleFieldId { get; set; }
        public Guid ClaimConfigurationRuleFieldValueId { get; set; }

        public string FieldValue { get; set; }
        public string FieldName { get; set; }
        public string Operation { get; set; }
        /// <summary>
        /// The start and end flags bracket a group of conditions, and with the nullable
        /// LogicalOperator and DisplayOrder they fix how conditions combine and in what sequence.
        /// </summary>
        public bool IsConditionStart { get; set; }

        public bool IsConditionEnd { get; set; }

        public string? LogicalOperator { get; set; }

        public int DisplayOrder { get; set; }

        public Guid ClaimConfigurationRuleId { get; set; }

        public Guid CreatedByID { get; set; }

        public Guid? UpdatedByID { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }
    }
}
