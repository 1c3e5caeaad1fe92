/*
 * Stored entity that links a role to a supervisor role within an app module, with both roles
 * exposed as navigation properties through explicit foreign key ids.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.Admin
{
    public class ApprovalManagement : BaseEntity, IAggregateRoot
    {
        public Guid RoleId { get; set; }
        public Guid AppModuleId { get; set; }
        /// <summary>
        /// Non-nullable here, while the DTO's SupervisorRoleId is nullable and the DTO carries a
        /// list of role ids against this single RoleId.
        /// </summary>
        public Guid SupervisorRoleId { get; set; }
        [ForeignKey("SupervisorRoleId")]
        public Role SupervisorRole { get; set; }
        public Guid CreatedById { get; set; }
        public Guid UpdatedById { get; set; }

        [ForeignKey("RoleId")]
        public Role Role { get; set; }

    }
}
