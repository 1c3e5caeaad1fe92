/*
 * Stores a remark on a claim, with an optional link to the department (an AppModule) it was
 * transferred to, a required creator key and an optional updater key.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class Remark : BaseEntity, IAggregateRoot
    {
    public string Remarks { get; set; }
    [ForeignKey("Id")]
    public Guid? ClaimId { get; set; }
    public Claim Claim { get; set; }
    public Guid? TransferredDepartmentId { get; set; }
    [ForeignKey("TransferredDepartmentId")]
    public AppModule TransferredDepartment { get; set; }
    public Guid CreatedById { get; set; }
    public Guid? UpdatedById { get; set; }
}
