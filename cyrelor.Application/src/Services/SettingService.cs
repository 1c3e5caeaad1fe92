/*
 * Reads and updates the display settings (date format, time format, time zone) for the current
 * tenant and wraps each outcome in an ApiResult. Both methods first check that the caller resolves
 * to a user within the current tenant, then require a non-empty tenant id before touching
 * Settings. The update takes the tenant's first Settings row, applies the three request values
 * through the entity's setters and saves. The read instead finds the tenant's Admin role, the
 * first user holding it, and the Settings row owned by that user. Any exception becomes the same
 * generic server-error result.
 */
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Setting;
using cyrelor.Application.Responses.Setting;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

using Microsoft.EntityFrameworkCore;


namespace cyrelor.Application.Services
{
    public class SettingService : ISettingService, IAppService
    {
        private ICurrentUserProvider _currentUser;
        private DatabaseContext _context;
        private ITenantProvider _tenantProvider;
        /// <summary>
        /// Parameter names match the field names, so the assignments need the explicit this
        /// qualifier to reach the fields.
        /// </summary>
        public SettingService(ICurrentUserProvider _currentUser, DatabaseContext _context, ITenantProvider _tenantProvider)
        {
            this._currentUser = _currentUser;
            this._context = _context;
            this._tenantProvider = _tenantProvider;
        }
        public async Task<ApiResult<UpdateSettingResponse>> UpdateSettings(UpdateSettingRequest request)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                // The user must both match the id and pass FilterByTenant; a user from another
                // tenant yields null and so an unauthorized result.
                User? userDetails = await _context.Users.Where(query => query.Id == userInfo.Id)
                           .FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

                if (userDetails is null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                // An empty Guid means no tenant was resolved, and it is reported as a server error
                // rather than as not found.
                Guid _currentTenantId = _tenantProvider.GetCurrentTenantId();

                if (Guid.Empty == _currentTenantId)
                {
                    return ApiResult.ResponseServerError("Some Error Occured! Please try again after some time!");
                }

                // Only the tenant is matched, so if a tenant has several rows, whichever comes
                // back first is the one updated.
                Setting? setting = _context.Settings.Where(s => s.TenantId == _currentTenantId).FirstOrDefault();

                if (setting == null)
                {
                    return ApiResult.ResponseNotFound("No settings found in db!");
                }

                // Values go through the entity's setters, so any rules those setters apply run
                // before anything is saved.
                setting.SetDateFormat(request.DateFormat);
                setting.SetTimeFormat(request.TimeFormat);
                setting.SetTimezone(request.TimeZone);

                // Update marks the entity as modified, and SaveChangesAsync then writes it in one
                // call.
                _context.Settings.Update(setting);
                await _context.SaveChangesAsync();

                // The response echoes the entity's values after the setters ran, not the raw
                // request values.
                return ApiResult<ApiResult>.ResponseSuccess(new UpdateSettingResponse
                {
                    DateFormat = setting.DateFormat,
                    TimeFormat = setting.TimeFormat,
                    TimeZone = setting.Timezone,
                });
            }
            catch(Exception ex)
            {
                // The exception details are dropped; the caller sees only the generic message.
                return ApiResult.ResponseServerError("Some Error Occured! Please try again after some time!");
            }
        }

        public async Task<ApiResult<GetSettingResponse>> GetSettings()
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                User? userDetails = await _context.Users.Where(query => query.Id == userInfo.Id)
                           .FilterByTenant(_tenantProvider).FirstOrDefaultAsync();


                if (userDetails is null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                Guid _currentTenantId = _tenantProvider.GetCurrentTenantId();

                if (Guid.Empty == _currentTenantId)
                {
                    return ApiResult.ResponseServerError("Some Error Occured! Please try again after some time!");
                }
                // Unlike the update path, the read picks settings by owner: the first role named
                // exactly "Admin" in this tenant, then the first user holding that role.
                var adminRole = _context.Roles.Where(r => r.Name == "Admin"&& r.TenantId == _currentTenantId).FirstOrDefault();
                var adminUser = _context.Users.Where(u => u.RoleId == adminRole.Id && u.TenantId == _currentTenantId).FirstOrDefault();

                // Both the admin user and the tenant must match; no matching row gives a not-found
                // result.
                Setting? setting = _context.Settings.Where(u => u.UserId == adminUser.Id && u.TenantId== _currentTenantId).FirstOrDefault();
                if (setting == null)
                {
                    return ApiResult.ResponseNotFound("No settings found in db!");
                }

                return ApiResult<ApiResult>.ResponseSuccess(new GetSettingResponse
                {
                    DateFormat = setting.DateFormat,
                    TimeFormat = setting.TimeFormat,
                    TimeZone = setting.Timezone,
                });
            }
            catch (Exception ex)
            {
                // This is the same generic server error the update returns, with the exception
                // details discarded.
                return ApiResult.ResponseServerError("Some Error Occured! Please try again after some time!");
            }
        }
    }
}
