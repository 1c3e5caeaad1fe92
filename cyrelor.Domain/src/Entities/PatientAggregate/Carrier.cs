/*
 * Describes an insurance carrier with contact data, a logo, an insurance type ID, a required payer
 * type, insured and insurance names and front and back card images. It carries created-by and
 * updated-by user references for tracking.
 */
using cyrelor.Domain.Entities.ImageAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Shared.Abstractions;
using cyrelor.Domain.Entities.ClaimAggregate;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.PatientAggregate;

public class Carrier : BaseEntity, IAggregateRoot, ITrackable
{
    public string Name { get; set; }
    public string Code { get; set; }
    public string PhoneNo { get; set; }
    public string Email { get; set; }

    public Image Logo { get; set; }
    
    /// <summary>
    /// Only a GUID; no navigation to an insurance type is declared in this class.
    /// </summary>
    public Guid InsuranceTypeId { get; set; }

    /// <summary>
    /// The attribute names the PayerType property below, so this ID and that navigation describe
    /// the same relation.
    /// </summary>
    [ForeignKey("PayerType")]
    public Guid PayerTypeId { get; set; }
    public PayerType PayerType { get; set; }
    


    public string InsuranceName { get; set; }
    public Guid InsuredId { get; set; }

    public Image InsuranceCardFront { get; set; }
    public Image InsuranceCardBack { get; set; }

    /// <summary>
    /// Both audit IDs are non-nullable, so an unset updater reads as Guid.Empty rather than null.
    /// </summary>
    public Guid CreatedById { get; set; }
    public User CreatedBy { get; set; }
    public Guid UpdatedById { get; set; }
    public User UpdatedBy { get; set; }
}
