/*
 * Shapes workload management data for responses. WorkLoadManagementDto describes one rule that
 * ties a network, payer type, app module and role to a per-day capacity, with its condition rows
 * held as WorkLoadManagementRuleDetailsDto items. WorkLoadManagementRoleBasedDto reports, for each
 * role, the daily limit next to processed and remaining claims, plus the modules assigned to that
 * role as AssignedModule entries.
 */
using cyrelor.Application.Responses;
using System;
using System.Collections.Generic;

namespace cyrelor.Domain.Dto
{
    public class WorkLoadManagementDto: BaseResponse
    {
        public Guid Id { get; set; }
        public string RuleName { get; set; }
        public Guid NetworkID { get; set; }
        public string NetWork { get; set; }
        public Guid PayerTypeId { get; set; }
        public Guid AppModuleId { get; set; }
        public Guid RoleId { get; set; }
        public string RoleName { get; set; }
        public int PerDayCapacity { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public Guid CreatedByID { get; set; }
        public Guid? UpdatedByID { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Initialised empty so a rule without detail rows yields an empty list instead of null.
        /// </summary>
        public List<WorkLoadManagementRuleDetailsDto> WorkLoadManagementRuleDetails { get; set; } = new List<WorkLoadManagementRuleDetailsDto>();
    }

    public class WorkLoadManagementRoleBasedDto
    {
        public Guid RoleId { get; set; }
        public string RoleName { get; set; }
        public int DailyWorkLoadLimit { get; set; }
        public int ProcessedClaims { get; set; }
        /// <summary>
        /// Set on its own: nothing here computes it from DailyWorkLoadLimit and ProcessedClaims or
        /// checks it against them.
        /// </summary>
        public int RemainingClaims { get; set; }
        /// <summary>
        /// The empty collection expression makes this a zero-length array by default, never null.
        /// </summary>
        public AssignedModule[] AssignedModules { get; set; } = [];
    }

    public class AssignedModule
    {
        public Guid? Id { get; set; }
        /// <summary>
        /// Defaults to an empty string; the id above is nullable, so an entry can exist with a name
        /// but no id.
        /// </summary>
        public string Name { get; set; } = "";
    }

    public class WorkLoadManagementRuleDetailsDto
    {
        public Guid Id { get; set; }
        /// <summary>
        /// The embedded field object and its id below are separate properties, and nothing in this
        /// class keeps them in step.
        /// </summary>
        public EmbeddedValueDto ClaimConfigurationRuleField { get; set; }
        public Guid ClaimConfigurationRuleFieldId { get; set; }
        public EmbeddedValueDto ClaimConfigurationRuleFieldValue { get; set; }
        /// <summary>
        /// Nullable, unlike the field id, so a condition row can exist without a chosen field
        /// value.
        /// </summary>
        public Guid? ClaimConfigurationRuleFieldValueId { get; set; }
        public string Operation { get; set; }
        public string LogicalOperator { get; set; }
        public int DisplayOrder { get; set; }
        public Guid CreatedByID { get; set; }
        public Guid? UpdatedByID { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// Range bounds are kept as strings, so any numeric or date comparison has to parse them
        /// first.
        /// </summary>
        public string MinRangeValue { get; set; }
        public string MaxRangeValue {  get; set; }
        public string OtherFieldValue {  get; set; }
    }
}
