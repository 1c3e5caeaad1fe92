/*
 * Describes a payer type, holding contact, policy and incident details and an email kept as an
 * Email value object.
 */
using cyrelor.Domain.ValueObjects;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;
namespace cyrelor.Domain.Entities.ClaimAggregate;

public class PayerType : BaseEntity, IAggregateRoot
    {
    public string Type { get; set; }
        public Guid? CreatedById { get; set; }
        public Guid? UpdatedBy { get; set; }
        public string PhoneNo { get; set; }
        /// <summary>
        /// NotMapped, so the email is not stored with the entity and must be set again after
        /// loading. SetEmail builds it from a raw string.
        /// </summary>
        [NotMapped]
        public Email Email { get; set; }
        public string PolicyNumber { get; set; }
        public string TPA { get; set; }
        public string CoverageType { get; set; }
        public DateTime? PolicyInsuranceDate { get; set; }
        public DateTime? IncidentDate { get; set; }
        public string IncidentDescription { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public void SetEmail(string email)
        {
            Email = new Email(email);
        }
}
