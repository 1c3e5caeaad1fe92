/*
 * Links one claim to the import that produced it, carrying the importing user, the file names, the
 * app module and the ClaimImportedHistory batch it belongs to.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class ImportedClaim : BaseEntity,IAggregateRoot
{
    /// <summary>
    /// Holds the key of the linked Claim, not of this row; the ForeignKey attribute on the Claim
    /// navigation names it.
    /// </summary>
    public Guid? ImportedClaimId { get; set; }
    [ForeignKey("ImportedClaimId")]
    public Claim? Claim { get; set; }
  
    /// <summary>
    /// Defaults to null, so an unset importer carries no user key.
    /// </summary>
    public Guid? ImportedByID { get; set; }
    public string ImportedFileName { get; set; } = string.Empty;
    [ForeignKey("ImportedByID")]
    public User? ImportedBy { get; set; }
    public string UniqueFileName { get; set; } = string.Empty;
    [ForeignKey("Id")]
    public Guid? AppModuleId { get; set; }
    public AppModule AppModule { get; set; }
    /// <summary>
    /// Nullable, so a row can exist without belonging to any ClaimImportedHistory batch.
    /// </summary>
    public Guid? ClaimImportedHistoryId { get; set; }

    [ForeignKey("ClaimImportedHistoryId")]
    public ClaimImportedHistory ClaimImportedHistory { get; set; }

}
