/*
 * Records one imported claim file: who imported it, the name it was uploaded under, a generated
 * unique file name and an optional snapshot ID.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.PaymentValidation
{
    public class ImportedClaimForMER : BaseEntity, IAggregateRoot
    {
        [ForeignKey("Id")]
        public Guid? ImportedClaimSnapshotForMERId { get; set; }

        public User? ImportedBy { get; set; }
        [ForeignKey("ImportedBy")]
        public Guid? ImportedByID { get; set; }

        public string ImportedFileName { get; set; } = string.Empty;

        /// <summary>
        /// Kept apart from ImportedFileName, so two uploads with the same original name can be
        /// stored under different names.
        /// </summary>
        public string UniqueFileName { get; set; } = string.Empty;
    }

}
