/*
 * Resolves a user's permission visibility level and finds the main module for an app module.
 */
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums.RolePermission;

namespace cyrelor.Infrastructure.Extensions;

public interface IVisibilityLevelService : IAppService
{
    /// <summary>
    /// Only userId is required; the other filters default to an empty string or null.
    /// </summary>
    Task<PermissionVisibilityLevel> GetVisibilityAsync(
        Guid userId,
        string visibilityFor = "",
        Guid? appModuleId = null,
        Guid? payerTypeId = null,
        Guid? specificSubModuleId = null);
    
    AppModule GetMainModule(AppModule module, ICollection<AppModule>? allModules = null);
}
