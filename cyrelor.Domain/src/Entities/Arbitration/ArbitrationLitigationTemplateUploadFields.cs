/*
 * One named upload slot on an arbitration or litigation template, with IsRequired marking whether
 * it has to be supplied.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.Arbitration
{
    public class ArbitrationLitigationTemplateUploadFields : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        public string FieldName { get; set; }
        
        /// <summary>
        /// Defaults to false, so a field is optional unless flagged.
        /// </summary>
        public bool IsRequired { get; set; }

        [ForeignKey("Id")]
        public Guid ArbitrationLitigationTemplateId { get; set; }
        public ArbitrationLitigationTemplate ArbitrationLitigationTemplate { get; set; }
    }
}
