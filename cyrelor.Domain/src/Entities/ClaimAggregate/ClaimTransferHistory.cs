/*
 * Logs one move of a claim from one department to another, keyed by department Guids, with a flag
 * for a send-back.
 */
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;
public class ClaimTransferHistory : BaseEntity, IAggregateRoot
{
    public Guid ClaimId { get; set; }
    public Guid FromDepartmentId { get; set; }
    public Guid ToDepartmentId { get; set; }

    [ForeignKey("ClaimId")]
    public Claim? Claim { get; set; }
    public bool IsSentBack { get; set; }
}
