/*
 * Contact details and optional notes for one appeal, held as a separate row joined by AppealId.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.AppealManagement
{
    public class AdditionalAppealInformation : BaseEntity, IAggregateRoot
    {
        /// <summary>
        /// Contact fields default to empty strings, so only AdditionalNotes can be null.
        /// </summary>
        public string ContactName { get; set; } = string.Empty;
        public string ContactPhoneNo { get; set; } = string.Empty;
        public string ContactEmail { get; set; } = string.Empty;
        public string? AdditionalNotes { get; set; }

        public Appeal? Appeal { get; set; }
        [ForeignKey("Id")]
        public Guid AppealId { get; set; }
    }
}
