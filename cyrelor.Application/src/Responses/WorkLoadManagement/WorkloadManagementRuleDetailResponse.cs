/*
 * Describes one condition of a workload rule: the rule field and optional chosen value with their
 * names, the operation, the logical operator joining it to other conditions, its display order,
 * audit data, and optional range bounds or free value.
 */
namespace cyrelor.Application.Responses.WorkLoadManagement
{
    public class WorkloadManagementRuleDetailResponse
    {
        public Guid Id { get; set; }

        public Guid ClaimConfigurationRuleFieldId { get; set; }

        public string ClaimConfigurationRuleFieldName { get; set; }

        public Guid? ClaimConfigurationRuleFieldValueId { get; set; }

        public string? ClaimConfigurationRuleFieldValueName {  get; set; } 

        public Guid WorkLoadManagementRuleId { get; set; }

        public string Operation { get; set; }

        public string LogicalOperator { get; set; }

        public int DisplayOrder { get; set; }


        public Guid CreatedByID { get; set; }
        public Guid? UpdatedByID { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Range bounds are held as text, not typed numbers or dates.
        /// </summary>
        public string? MinRangeValue { get; set; }
        public string? MaxRangeValue { get; set; }
        public string? OtherFieldValue { get; set; }
    }
}
