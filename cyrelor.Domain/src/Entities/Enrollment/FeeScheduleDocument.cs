/*
 * Stores one uploaded file for a fee schedule: its display name and its storage path, linked to
 * the owning FeeSchedule by FeeScheduleId.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.Enrollment
{
    public class FeeScheduleDocument : BaseEntity, IAggregateRoot, IAuditableEntity
    {
        public Guid Id { get; set; }

        public FeeSchedule? FeeSchedule { get; set; }
        [ForeignKey("Id")]
        public Guid FeeScheduleId { get; set; }
        /// <summary>
        /// FileName and FilePath both start empty, so a document saved without setting them keeps
        /// empty strings, not null.
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;

      
    }
}
