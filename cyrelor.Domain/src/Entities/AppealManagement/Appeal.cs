/*
 * Central appeal record for a claim: it links the claim, the chosen template, the detail and
 * contact rows, an optional actionable step and the required documents, and records how it was
 * submitted and when to follow up. Generated outputs are kept as links to the filled template and
 * the merged documents, and a draft flag marks unfinished appeals.
 */
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Shared.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.AppealManagement
{
    public class Appeal : BaseEntity, IAggregateRoot
    {
        public Claim ClaimForAppeal { get; set; }
        [ForeignKey("Id")]
        public Guid ClaimForAppealId { get; set; }

        public bool IsMarkedAsDraft { get; set; }

        public Guid CreatedById { get; set; }

        public Guid? UpdatedById { get; set; }

        public AppealDetails AppealDetails { get; set; }

        public AdditionalAppealInformation AdditionalInformation { get; set; }

        public AppealTemplate Template { get; set; }

        [ForeignKey("Id")]
        public Guid TemplateId { get; set; }

        public SubmissionOptionEnum SubmissionOption { get; set; }

        public string? FaxNumber { get; set; }

        /// <summary>
        /// Non-nullable, so every appeal carries a follow-up date; left unset it holds
        /// DateTime.MinValue.
        /// </summary>
        public DateTime FollowUpDate { get; set; }

        public ActionableStep ActionableStep { get; set; }

        [ForeignKey("Id")]
        public Guid? ActionableStepId { get; set; }

        public string FilledTemplateUrl { get; set; } = string.Empty;

        public string MergedDocumentsUrl { get; set; } = string.Empty;

        public string ConfirmationNumber { get; set; } = string.Empty;


        /// <summary>
        /// Starts empty; each AppealDocument points back through AppealId.
        /// </summary>
        public ICollection<AppealDocument> RequiredDocuments { get; set; }
            = new List<AppealDocument>();

        /// <summary>
        /// NotMapped values are not persisted by Entity Framework, so TemplateUrl and
        /// AssignedToUserName must be filled in after loading.
        /// </summary>
        [NotMapped]
        public string TemplateUrl { get; set; } = string.Empty;

        [NotMapped]
        public string AssignedToUserName { get; set; } = string.Empty;

    }
}
