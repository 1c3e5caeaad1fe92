/*
 * Join row that links one Team to one AppModule by ModuleId and TeamId.
 */
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.RolePermissionAggregate;

public class TeamAppModule : BaseEntity, IAggregateRoot
{
    public Guid ModuleId { get; set; }

    public AppModule Module { get; set; } = null!;

    public Guid TeamId { get; set; }

    public Team Team { get; set; } = null!;
}
