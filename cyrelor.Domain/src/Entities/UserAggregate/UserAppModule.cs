/*
 * A link entity joining a user to an AppModule through the UserId and AppModuleId keys.
 */
using System;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities.UserAggregate;

public class UserAppModule : BaseEntity, IAggregateRoot
{
    public Guid UserId { get; set; }
    public Guid AppModuleId { get; set; }
    
    public virtual User User { get; set; }
    public virtual RolePermissionAggregate.AppModule AppModule { get; set; }
}
