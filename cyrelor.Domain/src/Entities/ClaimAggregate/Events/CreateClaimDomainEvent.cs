/*
 * Domain event whose only data is the created claim.
 */
using cyrelor.Domain.Interfaces;

namespace cyrelor.Domain.Entities.ClaimAggregate.Events
{
    public record CreateClaimDomainEvent(Claim claim) : IDomainEvent;
}
