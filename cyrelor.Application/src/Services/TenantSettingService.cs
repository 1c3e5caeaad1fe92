/*
 * Fetches the current tenant's admin settings in three chained queries: the tenant's "Admin" role,
 * a user holding that role, then that user's settings.
 */
using cyrelor.Application.Interfaces;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace cyrelor.Application.Services
{
    public class TenantSettingService : ITenantSettingService
    {
        private DatabaseContext _context;
        private ITenantProvider _tenantProvider;
        public TenantSettingService(DatabaseContext context,ITenantProvider _tenantProvider)
        {
            _context = context;
            this._tenantProvider = _tenantProvider;
        }

        public async Task<Setting> GetTenantAdminSettings()
        {
            var adminRole = await _context.Roles.Where(r=>r.Name=="Admin").FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
            // Any missing step returns null: no Admin role in the tenant, no user in it, or no
            // settings row for that user.
            if (adminRole == null)
                return null;
            // The query has no ordering, so with several admins whichever row the database returns
            // first wins.
            var adminUser = await _context.Users.Where(u=>u.RoleId==adminRole.Id).FirstOrDefaultAsync();
            if (adminUser == null)
                return null;
            return await _context.Settings.Where(u => u.UserId== adminUser.Id).FirstOrDefaultAsync();
        }
    }
}
