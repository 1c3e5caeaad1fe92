/*
 * Defines a modifier with a multiplication factor and a set of conditions, each condition naming a
 * field, a value, an operation and a logical operator as strings. It also defines
 * RVUBundlingLogic, a text option with a sort order, which FeeScheduleRVUBundlingLogic links to
 * fee schedule rules. FeeScheduleRule points to a ModifierAggregate through ModifierId.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.PaymentValidation
{
    public class ModifierAggregate : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        public string ModifierName { get; set; } = string.Empty;
        /// <summary>
        /// Stored as text, so any use as a number needs parsing.
        /// </summary>
        public string MultiplicationFactor { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Declared nullable but starts as an empty list, so a new modifier can take conditions
        /// directly.
        /// </summary>
        public ICollection<ModifierCondition>? ModifierConditions { get; set; } = new List<ModifierCondition>();

        public User? CreatedBy { get; set; }
        public Guid CreatedById { get; set; }
        public Guid? UpdatedById { get; set; }

        public AppModule? AppModule { get; set; }
        [ForeignKey("Id")]
        public Guid AppModuleId { get; set; }
    }


    public class ModifierCondition : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        public ModifierAggregate? Modifier { get; set; }
        [ForeignKey("Id")]
        public Guid ModifierId { get; set; }

        public string ModifierConditionName { get; set; } = string.Empty;
        public string ModifierConditionValue { get; set; } = string.Empty;
        /// <summary>
        /// Operation and LogicalOperator are plain strings with no fixed set of values in this
        /// class.
        /// </summary>
        public string Operation { get; set; } = string.Empty;
        public string LogicalOperator { get; set; } = string.Empty;
    }
    public class RVUBundlingLogic : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        public Guid Id { get; set; }
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Integer ordering key for listing the logic options.
        /// </summary>
        public int SortOrder { get; set; }
    }
}
