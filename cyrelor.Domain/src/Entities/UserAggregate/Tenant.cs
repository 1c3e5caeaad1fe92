/*
 * A tenant record with a name, phone, address, country code and optional coordinates; it inherits
 * Id and audit fields from BaseEntity, and its TenantID property is left out of mapping.
 */
using System.ComponentModel.DataAnnotations.Schema;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.UserAggregate;

public class Tenant : BaseEntity, IAggregateRoot
{
    [NotMapped]
    new Guid? TenantID { get; set; }
    public string? Name { get; set; }

    public string? Phone { get; set; }

    public string? Address { get; set; }

    public string? CountryCode { get; set; }

    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }

}
