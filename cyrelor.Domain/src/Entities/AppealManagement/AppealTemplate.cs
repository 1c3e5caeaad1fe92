/*
 * Uploaded appeal template file for a payer type, with placeholder rows that give x/y positions on
 * its pages.
 */
using cyrelor.Domain.Entities.UserAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.AppealManagement
{
    public class AppealTemplate : BaseEntity, IAggregateRoot
    {
        public string TemplateName { get; set; }

        public string FileName { get; set; }

        public string FilePath { get; set; }

        /// <summary>
        /// Not persisted, unlike FilePath, so it must be filled in after loading.
        /// </summary>
        [NotMapped]
        public string CompleteURL { get; set; }

        public Guid PayerTypeId { get; set; }

        public User CreatedBy { get; set; }
        public Guid CreatedById { get; set; }
        public Guid? UpdatedById { get; set; }

        /// <summary>
        /// Has no initialiser, so a new template starts inactive unless set to true.
        /// </summary>
        public bool IsActive { get; set; }

        public ICollection<TemplatePlaceholder> TemplatePlaceholders { get; set; }
            = new List<TemplatePlaceholder>();
    }
}
