/*
 * Describes a rule that ties criteria to a fee schedule: an optional payer type, an optional
 * state, a zip range held as two strings and an optional modifier, each with its own selected
 * flag. It also carries a set of RVU bundling logic links, a percentile text, an active flag, the
 * creating user and an application module.
 */
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.Enrollment;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.PaymentValidation
{
    public class FeeScheduleRule : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        public string Rulename { get; set; } = string.Empty;
        public ClaimConfigurationRuleFieldValue? PayerType { get; set; }
        [ForeignKey("PayerType")]
        public Guid? PayerTypeId { get; set; }
        public State? State { get; set; }
        [ForeignKey("State")]
        public Guid? StateId { get; set; }
        /// <summary>
        /// Each selected flag sits beside its criterion, so a stored payer type or state can exist
        /// while its flag is false.
        /// </summary>
        public bool IsPayerTypeSelected { get; set; }
        public bool IsStateSelected { get; set; }
        /// <summary>
        /// Zip bounds are strings and start empty; nothing here checks that MinZipValue is not
        /// above MaxZipValue.
        /// </summary>
        public string MinZipValue { get; set; } = string.Empty;
        public string MaxZipValue { get; set; } = string.Empty;
        public bool IsZipSelected { get; set; }
        public FeeSchedule? FeeSchedule { get; set; }
        [ForeignKey("FeeSchedule")]
        public Guid FeeScheduleId { get; set; }
        public bool IsModifierSelected { get; set; }
        public ModifierAggregate? Modifier { get; set; }
        /// <summary>
        /// Unlike PayerTypeId, StateId and FeeScheduleId, this ID has no ForeignKey attribute
        /// naming its navigation.
        /// </summary>
        public Guid? ModifierId { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Starts as an empty collection so links can be added to a new rule directly.
        /// </summary>
        public ICollection<FeeScheduleRVUBundlingLogic> RVUBundlingLogics { get; set; } = new List<FeeScheduleRVUBundlingLogic>();

        public User? CreatedBy { get; set; }
        public Guid CreatedById { get; set; }
        public Guid? UpdatedById { get; set; }

        public AppModule? AppModule { get; set; }
        [ForeignKey("AppModule")]
        public Guid AppModuleId { get; set; }
        public string? Percentile { get; set; }
    }

}
