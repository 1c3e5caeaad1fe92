/*
 * Arbitration or litigation template for a payer type, where the payer type is a claim
 * configuration field value, listing the upload fields a follow-up works with.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.ClaimAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.Arbitration
{
    public class ArbitrationLitigationTemplate : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        public string TemplateName { get; set; }
        public Guid CreatedById { get; set; }
        public User CreatedBy { get; set; }
        public Guid? UpdatedById { get; set; }
        public User? UpdatedBy { get; set; }
        /// <summary>
        /// Active by default, unlike AppealTemplate, which starts inactive.
        /// </summary>
        public bool IsActive { get; set; } = true;

        public Guid PayerTypeId { get; set; }
        public ClaimConfigurationRuleFieldValue PayerType { get; set; }

        /// <summary>
        /// Starts empty; each field points back through ArbitrationLitigationTemplateId.
        /// </summary>
        public ICollection<ArbitrationLitigationTemplateUploadFields> Fields { get; set; } = new List<ArbitrationLitigationTemplateUploadFields>();

    }
}
