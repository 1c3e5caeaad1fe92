/*
 * Describes a client practice: its type, group identifiers, tax ID, location text, logo and a list
 * of service providers. Created-by and updated-by users are tracked like the other
 * patient-aggregate entities.
 */
using cyrelor.Domain.Entities.ImageAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;

namespace cyrelor.Domain.Entities.PatientAggregate;

public class Client : BaseEntity, IAggregateRoot, ITrackable
{
    public ClientTypeEnum Type { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new client can add providers without a null check.
    /// </summary>
    public List<ServiceProvider> ServiceProviders { get; set; } = new List<ServiceProvider>();
    public string Practice { get; set; }
    public string GroupNPI { get; set; }
    public string TaxId { get; set; }
    public string GroupPTAN { get; set; }
    /// <summary>
    /// Plain text, not a reference to a location entity.
    /// </summary>
    public string Location { get; set; }
    public Image Logo { get; set; }

    public Guid CreatedById { get; set; }
    public User CreatedBy { get; set; }
    public Guid UpdatedById { get; set; }
    public User UpdatedBy { get; set; }
}
