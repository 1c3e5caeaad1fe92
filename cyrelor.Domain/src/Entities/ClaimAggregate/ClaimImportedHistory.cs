/*
 * Records one claim import file, holding the original and unique file names, the importing user,
 * the app module, and the ImportedClaim rows it produced.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace cyrelor.Domain.Entities.ClaimAggregate;

public class ClaimImportedHistory : BaseEntity, IAggregateRoot
{
    [ForeignKey("ImportedBy")]
    public Guid? ImportedByID { get; set; }
    /// <summary>
    /// Both file names default to an empty string rather than null.
    /// </summary>
    public string ImportedFileName { get; set; } = string.Empty;
    public User ImportedBy { get; set; }
    public string UniqueFileName { get; set; } = string.Empty;
    [ForeignKey("Id")]
    public Guid? AppModuleId { get; set; }
    public AppModule AppModule { get; set; }
    /// <summary>
    /// Stored as its own count; nothing here keeps it equal to ImportedClaims.Count.
    /// </summary>
    public int ImportedClaimsCount { get; set; }
    public virtual ICollection<ImportedClaim> ImportedClaims { get; set; } = new List<ImportedClaim>();
}
