/*
 * Describes a named fee schedule with an effective date window, archive and active flags, the user
 * who created it, an optional updater ID, an optional attached document and the application module
 * it belongs to.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.Enrollment
{
    public class FeeSchedule : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Both bounds are non-nullable DateTime values; nothing here checks that EffectiveFrom
        /// comes before EffectiveTo.
        /// </summary>
        public DateTime EffectiveFrom { get; set; }
        public DateTime EffectiveTo { get; set; }
        public bool IsArchived { get; set; }
        /// <summary>
        /// A new schedule starts active and not archived, because IsArchived takes the bool default
        /// of false.
        /// </summary>
        public bool IsActive { get; set; } = true;

        // User Which Create This Fee Schedule




        public User? CreatedBy { get; set; }
        [ForeignKey("Id")]
        public Guid CreatedById { get; set; }
        public Guid? UpdatedById { get; set; }
        /// <summary>
        /// One document at most per schedule; FeeScheduleDocument points back through
        /// FeeScheduleId.
        /// </summary>
        public FeeScheduleDocument? FeeScheduleDocument { get; set; }

        public AppModule? AppModule { get; set; }
        [ForeignKey("Id")]
        public Guid AppModuleId { get; set; }
    }

}
