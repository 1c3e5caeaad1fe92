/*
 * Named step that can be switched off through IsActive, scoped to an app module and linked to the
 * user who created it.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.AppealManagement
{
    public class ActionableStep : BaseEntity, IAggregateRoot
    {
        /// <summary>
        /// Defaults make a new step start with an empty name and active until set otherwise.
        /// </summary>
        public string StepName { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;

        public User CreatedBy { get; set; }
        public Guid CreatedById { get; set; }
        public Guid UpdatedById { get; set; }

        public AppModule AppModule { get; set; }
        [ForeignKey("Id")]
        public Guid AppModuleId { get; set; }
    }
}
