/*
 * Uploaded supporting file for an appeal, holding a display name, the file name and its stored
 * path.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.AppealManagement
{
    public class AppealDocument : BaseEntity, IAggregateRoot
    {
        public Guid Id { get; set; }

        public string DocumentName { get; set; }
        public string FileName { get; set; }
        public string UploadFilePath { get; set; }

        /// <summary>
        /// Not persisted by Entity Framework, so it has to be filled in after loading.
        /// </summary>
        [NotMapped]
        public string CompleteFileUrl { get; set; }

        public Appeal Appeal { get; set; }

        [ForeignKey("Id")]
        public Guid AppealId { get; set; }
    }
}
