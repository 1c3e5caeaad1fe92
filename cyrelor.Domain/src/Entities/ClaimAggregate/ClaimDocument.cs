/*
 * Records a file attached to a claim, holding its name, stored path, owning claim and creating
 * user.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class ClaimDocument : BaseEntity, IAggregateRoot, IAuditableEntity
{
    public Claim Claim { get; set; }
    [ForeignKey("Id")]
    public Guid ClaimId { get; set; }
    public string FileName { get; set; }
    public string FilePath { get; set; }
    [ForeignKey("Id")]
    public Guid CreatedById { get; set; }
    public User CreatedBy { get; set; }
    public Guid? UpdatedById { get; set; }

}
