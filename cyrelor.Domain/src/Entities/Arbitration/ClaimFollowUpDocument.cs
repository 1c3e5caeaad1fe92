/*
 * Uploaded file for a claim follow-up, mirroring AppealDocument with a display name, file name and
 * stored path.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.Arbitration
{
    public class ClaimFollowUpDocument : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        public Guid Id { get; set; }

        public string DocumentName { get; set; }
        public string FileName { get; set; }
        public string UploadFilePath { get; set; }

        /// <summary>
        /// Not persisted by Entity Framework, so it must be filled in after loading.
        /// </summary>
        [NotMapped]
        public string CompleteFileUrl { get; set; }

        public ClaimFollowUp ClaimFollowUp { get; set; }

        [ForeignKey("Id")]
        public Guid ClaimFollowUpId { get; set; }
    }
}
