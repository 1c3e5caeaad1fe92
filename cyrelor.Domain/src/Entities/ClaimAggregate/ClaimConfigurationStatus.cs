/*
 * Defines a named claim status that Claim and ClaimStatus point to, with nullable creator and
 * updater user links and an app module.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class ClaimConfigurationStatus : BaseEntity,IAggregateRoot
{
    public string Name { get; set; }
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
    /// Active state held in ClaimsStatusStatusEnum, a different enum type from the one
    /// ClaimConfigurationReason uses.
    /// </summary>
    public ClaimsStatusStatusEnum isActive { get; set; }
}
