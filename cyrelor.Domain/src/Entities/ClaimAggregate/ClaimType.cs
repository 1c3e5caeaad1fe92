/*
 * Holds a named claim type with optional creator, updater and update date.
 */
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class ClaimType : BaseEntity, IAggregateRoot
{
    public  string Type { get; set; }
    public Guid? CreatedBy { get; set; }
    public Guid? UpdatedBy { get; set; }
    public DateTime? UpdatedDate { get; set; }
}
