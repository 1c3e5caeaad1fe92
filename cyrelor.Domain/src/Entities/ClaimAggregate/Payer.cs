/*
 * Names a payer and ties it to a Carrier and a PayerType through required Guid keys and their
 * navigations.
 */
using cyrelor.Domain.Entities.PatientAggregate;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class Payer:BaseEntity, IAggregateRoot
{
    public string Name { get; set; }
    public Guid CarrierId { get; set; }
    public Carrier Carrier { get; set; }
    public Guid PayerTypeId { get; set; }
    public PayerType PayerType { get; set; }
}
