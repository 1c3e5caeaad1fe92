/*
 * Records a verification request for one patient, with optional requested and verification dates
 * and the users who created and last updated it.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.PatientAggregate;

public class PatientVerification : BaseEntity, IAggregateRoot, ITrackable
{
    [ForeignKey("Patient")]
    public Guid PatientId { get; set; }
    /// <summary>
    /// Declared required, so any object initializer that builds this type must set Patient.
    /// </summary>
    public required Patient Patient { get; set; }

    /// <summary>
    /// Both dates are nullable, so a verification can be created before it has a request date or a
    /// verification date.
    /// </summary>
    public DateTime? RequestedDate { get; set; }
    public DateTime? VerificationDate { get; set; }

    public Guid CreatedById { get; set; }
    public User CreatedBy { get; set; }
    public Guid UpdatedById { get; set; }
    public User UpdatedBy { get; set; }
}
