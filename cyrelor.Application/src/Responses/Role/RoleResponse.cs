/*
 * Read-only snapshot of a role: identity, creator, timestamps, optional daily claim capacity and
 * assigned modules, all set once through the constructor.
 */
using cyrelor.Application.Responses;

namespace cyrelor.Application.Responses.Role;

public sealed class RoleResponse : BaseResponse
{
    public RoleResponse(Guid id, string name, Guid createdByUserID, DateTime createdAt, DateTime updatedAt, int? perDayClaimCapacity, AssignedModule[] assignedModules)
    {
        Id = id;
        Name = name;
        CreatedByUserId = createdByUserID;
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
        // The capacity argument is stored here, and null passes through unchanged.
        PerDayClaimCapacityedAt = perDayClaimCapacity;
        AssignedModules = assignedModules;
    }
    public Guid Id { get; }
    public string? Name { get; }

    /// <summary>
    /// Declared nullable, but the constructor takes non-nullable values, so it always holds one.
    /// </summary>
    public Guid? CreatedByUserId { get; }
    public DateTime CreatedAt { get; }
    public DateTime? UpdatedAt { get; }
    public int? PerDayClaimCapacityedAt { get; }

    public AssignedModule[] AssignedModules { get; }
}
