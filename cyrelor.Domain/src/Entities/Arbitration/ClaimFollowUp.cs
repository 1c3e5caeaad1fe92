/*
 * Arbitration or litigation follow-up on a claim: it names the claim and the template used, keeps
 * the confirmation number and merged documents link, and owns its uploaded documents. It can be
 * saved as a draft and records its creator and last editor.
 */
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.Arbitration
{
    public class ClaimFollowUp : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        public Guid Id { get; set; }

        public Claim Claim { get; set; }

        [ForeignKey("Id")]
        public Guid ClaimId { get; set; }

        public ArbitrationLitigationTemplate ArbitrationLitigationTemplate { get; set; }

        [ForeignKey("Id")]
        public Guid ArbitrationLitigationTemplateId { get; set; }

        /// <summary>
        /// Defaults to an empty string rather than null until a number is recorded.
        /// </summary>
        public string ConfirmationNumber { get; set; } = string.Empty;

        public string MergedDocumentsUrl { get; set; } = string.Empty;

        public bool IsMarkedAsDraft { get; set; }

        public Guid CreatedById { get; set; }

        public User CreatedBy { get; set; }

        public Guid? UpdatedById { get; set; }

        /// <summary>
        /// Initialised empty; each ClaimFollowUpDocument refers back through ClaimFollowUpId.
        /// </summary>
        public ICollection<ClaimFollowUpDocument> ClaimFollowUpDocuments { get; set; }
            = new List<ClaimFollowUpDocument>();

    }
}
