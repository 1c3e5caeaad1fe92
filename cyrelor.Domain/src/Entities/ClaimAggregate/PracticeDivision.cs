/*
 * Holds a network name with required creator and updater user keys.
 */
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class PracticeDivision : BaseEntity, IAggregateRoot
{
    public string Network { get; set; }
    public Guid CreatedByID { get; set; }
    public Guid UpdatedByID { get; set; }
}
