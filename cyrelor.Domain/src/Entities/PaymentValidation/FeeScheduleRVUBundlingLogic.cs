/*
 * Links one FeeScheduleRule to one RVUBundlingLogic option and records whether that option is
 * selected for the rule. FeeScheduleRule holds a collection of these link rows.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.PaymentValidation
{
    public class FeeScheduleRVUBundlingLogic : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        /// <summary>
        /// The null-forgiving default only silences nullable warnings; the navigation stays null
        /// until it is set or loaded.
        /// </summary>
        public FeeScheduleRule Rule { get; set; } = default!;
        [ForeignKey("Rule")]
        public Guid RuleId { get; set; } = default!;

        public RVUBundlingLogic Logic { get; set; } = default!;
        [ForeignKey("Logic")]
        public Guid LogicId { get; set; } = default!;

        /// <summary>
        /// Allows a rule to keep every logic option linked while marking only some of them as
        /// chosen.
        /// </summary>
        public bool IsSelected { get; set; }
    }

}
