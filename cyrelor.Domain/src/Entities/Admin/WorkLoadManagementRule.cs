/*
 * Named, switchable workload rule for a role within an app module, owning an ordered set of detail
 * conditions that each test one claim configuration field.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.Admin
{
    public class WorkLoadManagementRule : BaseEntity, IAggregateRoot
    {
        public Guid Id { get; set; }
        public Role Role { get; set; }
        public Guid RoleId { get; set; }
        public User CreatedBy { get; set; }
        public Guid CreatedByID { get; set; }
        public Guid? UpdatedByID { get; set; }

        [ForeignKey("Id")]
        public Guid AppModuleId { get; set; }
        public AppModule AppModule { get; set; }
        public bool IsActive { get; set; }
        public string RuleName { get; set; }

        /// <summary>
        /// Initialised empty so a new rule can collect details before saving; each detail refers
        /// back through WorkLoadManagementRuleId.
        /// </summary>
        public ICollection<WorkLoadManagementRuleDetail> WorkLoadManagementRuleDetails { get; set; } = new List<WorkLoadManagementRuleDetail>();
    }
}
