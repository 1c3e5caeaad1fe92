/*
 * Describes a service provider with name, NPI, tax ID, a free-text type and an address, plus
 * created-by and updated-by users. Client holds a list of these.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.PatientAggregate;

public class ServiceProvider : BaseEntity, IAggregateRoot, ITrackable
{
    public string Name { get; set; }
    public string NPI { get; set; }
    public string TaxId { get; set; }
    public string Type { get; set; }
    public string Address { get; set; }

    public Guid CreatedById { get; set; }
    public User CreatedBy { get; set; }
    public Guid UpdatedById { get; set; }
    public User UpdatedBy { get; set; }
}
