/*
 * Records a user's completion state for a claim within a role and an optional app module.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate
{
    public class UserCompletedClaim : BaseEntity, IAggregateRoot
    {
        public bool IsCompleted { get; set; }

        [ForeignKey("Id")]
        public Guid? CreatedById { get; set; }

        [ForeignKey("Id")]
        public Guid? ClaimId { get; set; }

        public Claim Claim { get; set; }

        /// <summary>
        /// RoleId is non-nullable while ClaimId and AppModuleId may be null, so every row needs a
        /// role.
        /// </summary>
        public Guid RoleId { get; set; }

        [ForeignKey("RoleId")]
        public Role Role { get; set; }

        public Guid? AppModuleId { get; set; }

        [ForeignKey("AppModuleId")]
        public AppModule AppModule { get; set; }
    }
}
