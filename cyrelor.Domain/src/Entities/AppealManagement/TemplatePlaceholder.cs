/*
 * Places one placeholder on one template at an x/y position on a given page, joining the two
 * through PlaceHolderId and TemplateId.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.AppealManagement
{
    public class TemplatePlaceholder : BaseEntity, IAggregateRoot
    {
        public Placeholder Placeholder { get; set; }
        public Guid PlaceHolderId { get; set; }

        public AppealTemplate Template { get; set; }
        [ForeignKey("Id")]
        public Guid TemplateId { get; set; }

        public float x { get; set; }
        public float y { get; set; }
        public int PageNumber { get; set; }
    }
}
