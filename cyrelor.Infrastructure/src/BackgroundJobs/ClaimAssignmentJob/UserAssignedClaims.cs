/*
 * Holds one user's claim-assignment data: assigned count, half-leave flag, role, payer types and
 * per-day capacity.
 */
using System.ComponentModel.DataAnnotations.Schema;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob;

public class UserAssignedClaims
{
    public Guid Id { get; set; }
    public bool IsHalfLeave { get; set; }
    public int AssignedClaimsCount { get; set; }
    public Guid RoleId { get; set; }
    /// <summary>
    /// Id also serves as the foreign key for User, so the user is the one sharing this record's Id.
    /// </summary>
    [ForeignKey(nameof(Id))]
    public User? User { get; set; }
    public List<EmbeddedValueDto> PayerTypes { get; set; } = new();
    public int PerDayCapacity { get; set; }
}
