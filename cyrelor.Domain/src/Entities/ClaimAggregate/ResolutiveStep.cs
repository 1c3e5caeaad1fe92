/*
 * Named resolution step, optionally scoped to an app module, with nullable links to the users who
 * created and last updated it.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate
{
    public class ResolutiveStep : BaseEntity, IAggregateRoot
    {
        public string Step { get; set; }

        public Guid? CreatedById { get; set; }

        [ForeignKey("CreatedById")]
        public User CreatedBy { get; set; }

        /// <summary>
        /// Bound to UpdateBy by the explicit ForeignKey attribute below, as CreatedById is to
        /// CreatedBy.
        /// </summary>
        public Guid? UpdateById { get; set; }

        [ForeignKey("UpdateById")]
        public User UpdateBy { get; set; }

        public AppModule AppModule { get; set; }

        [ForeignKey("Id")]
        public Guid? AppModuleId { get; set; }
    }
}
