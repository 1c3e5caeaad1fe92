/*
 * Named department entry with optional creator and updater user links bound by explicit foreign
 * keys.
 */
using cyrelor.Domain.Entities.UserAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate
{
    public class TransferredDepartment : BaseEntity, IAggregateRoot
    {
        public string Department { get; set; }

        public Guid? CreatedById { get; set; }

        [ForeignKey("CreatedById")]
        public User CreatedBy { get; set; }

        public Guid? UpdateById { get; set; }

        [ForeignKey("UpdateById")]
        public User UpdateBy { get; set; }
    }
}
