/*
 * Declares a single async lookup of the tenant admin Setting entity.
 */
using cyrelor.Domain.Entities.UserAggregate;

namespace cyrelor.Application.Interfaces
{
    public interface ITenantSettingService
    {
        Task<Setting> GetTenantAdminSettings();
    }
}
