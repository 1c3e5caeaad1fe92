/*
 * Domain event whose only data is the updated claim.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.ClaimAggregate.Events
{
    public record UpdateClaimDomainEvent(Claim claim) : IDomainEvent;
}
