/*
 * Defines a named reason that a claim or a ClaimStatus entry can point to, recording the users who
 * created and last updated it and the app module it belongs to.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class ClaimConfigurationReason : BaseEntity,IAggregateRoot
    {
    public string Name { get; set; }
    /// <summary>
    /// Both user keys are nullable, so a reason can exist with no creator or updater recorded.
    /// </summary>
    public Guid? CreatedById { get; set; }
    [ForeignKey("CreatedById")]
    public User CreatedBy { get; set; }
    public Guid? UpdateById { get; set; }
    [ForeignKey("UpdateById")]
    public User UpdateBy { get; set; }
        public AppModule AppModule { get; set; }
        [ForeignKey("Id")]
        public Guid? AppModuleId { get; set; }
    /// <summary>
    /// Active or inactive, as ClaimConfigurationStatus.isActive (UpdateClaimsReasonStatus,
    /// ClaimsReasonResponse.Status).
    /// </summary>
    public Shared.Enums.ClaimsReasonStatusEnum isActive { get; set; }
}
