using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;
/// <summary>
/// Links a claim to the user it is assigned to within one module and payer type.
/// </summary>
public class ClaimAssignment : BaseEntity, IAggregateRoot
{
    // Foreign key to Claim
    public Guid ClaimId { get; set; }

    // Navigation property for Claim
    [ForeignKey("ClaimId")]
    public Claim Claim { get; set; }  // Link to the Claim table

    /// <summary>
    /// Defaults to null, so a new unassigned row carries no user key.
    /// </summary>
    public Guid? AssignedUserId { get; set; }= null;

    [ForeignKey("AssignedUserId")]
    public User AssignedUser { get; set; }  // Link to the user assigned to the claim
    public Guid? DeclinedByUserId { get; set; }  // Tracks who declined

    [ForeignKey("DeclinedByUserId")]
    public User? DeclinedByUser { get; set; }  // Navigation for the declining user
    public Guid? ImportedBy { get; set; }
    /// <summary>
    /// Defaults to false, so null only occurs when it is set explicitly.
    /// </summary>
    public bool? IsSentBack { get; set; } = false;

    // Status of the claim assignment
    public string Status { get; set; } = "Pending";


    [ForeignKey("AppModuleId")]
    public AppModule AppModule { get; set; }
    /// <summary>
    /// Required key; every assignment belongs to exactly one module.
    /// </summary>
    public Guid AppModuleId { get; set; }
    public Guid PayerTypeId { get; set; }
}
