/*
 * Stores a status entry that pairs a ClaimConfigurationStatus with a ClaimConfigurationReason. The
 * resolutive step taken and the transferred department are held as text, along with who created or
 * updated the entry.
 */
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class ClaimStatus : BaseEntity, IAggregateRoot
{

    [ForeignKey("ClaimConfigurationStatus")]
    public Guid StatusId { get; set; }
    public ClaimConfigurationStatus Status { get; set; }
    [ForeignKey("ClaimConfigurationReason")]
    public Guid ReasonId { get; set; }
    public ClaimConfigurationReason Reason { get; set; }
    public string ResolutiveStepTaken { get; set; }
    public string TransferredDepartment { get; set; }
    public Guid? CreatedBy { get; set; }
    public Guid? UpdatedBy { get; set; }
    public DateTime? UpdatedDate { get; set; }
}
