/*
 * Read model for a workload management rule: the role and app module it targets, its name, audit
 * ids and times, its condition details, and an active flag shown as text. Every value comes
 * through the primary constructor and, except the flag, can be replaced afterwards. Preformatted
 * timestamp strings are taken as given alongside the raw DateTime values.
 */
namespace cyrelor.Application.Responses.WorkLoadManagement
{
    public sealed class WorkLoadResponse(
        Guid id,
        Guid roleId,
        string ruleName,
        Guid appModuleId,
        DateTime createdAt,
        Guid createdByID,
        DateTime? updatedAt,
        Guid? updatedByID,
        string createdByName,
        bool isActive,
        List<WorkloadManagementRuleDetailResponse> workloadManagementRuleDetails,
        string createdAtFormatted,
        string updatedAtFormatted,
        string createdAtTimeOnlyFormatted,
        string createdAtDateOnlyFormatted,
        string updatedAtTimeOnlyFormatted,
        string updatedAtDateOnlyFormatted)
    {
        public Guid Id { get; set; } = id;
        public Guid RoleId { get; set; } = roleId;
        public string RuleName { get; set; } = ruleName;
        public string ?CreatedByName { get; set; } = createdByName;
        public DateTime CreatedAt { get; set; } = createdAt;
        public DateTime? UpdatedAt { get; set; } = updatedAt;
        public Guid CreatedByID { get; set; } = createdByID;
        public Guid? UpdatedByID { get; set; } = updatedByID;
        public Guid AppModuleId { get; set; } = appModuleId;

        public List<WorkloadManagementRuleDetailResponse> WorkloadManagementRuleDetails { get; set; } = workloadManagementRuleDetails;

        /// <summary>
        /// Private so callers see only the Status text; it cannot change after construction.
        /// </summary>
        private readonly bool _isActive = isActive;

        /// <summary>
        /// Computed on each read: true yields "Active", false "Inactive".
        /// </summary>
        public string Status { get => _isActive ? "Active" : "Inactive"; }

        /// <summary>
        /// Not recomputed from CreatedAt or UpdatedAt, so the two can disagree if either is set
        /// later.
        /// </summary>
        public string CreatedAtFormatted { get; set; } = createdAtFormatted;
        public string UpdatedAtFormatted { get; set; } = updatedAtFormatted;
        public string CreatedAtTimeOnlyFormatted { get; set; } = createdAtTimeOnlyFormatted;
        public string CreatedAtDateOnlyFormatted { get; set; } = createdAtDateOnlyFormatted;
        public string UpdatedAtTimeOnlyFormatted { get; set; } = updatedAtTimeOnlyFormatted;
        public string UpdatedAtDateOnlyFormatted { get; set; } = updatedAtDateOnlyFormatted;


    }
}
