/*
 * Looks up one user by id on behalf of the signed-in caller and returns it wrapped in an
 * ApiResult. The caller's id from _currentUser is first checked against the database. Only then is
 * the target user read, scoped by _tenantProvider, and projected into a UserResponse with role,
 * teams, modules and payer types. Any exception becomes a server-error result instead of
 * propagating.
 */
using FluentValidation.Results;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.User;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.User;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UserAggregate.ValueObjects;
using cyrelor.Domain.ValueObjects;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums.User;
using cyrelor.Shared.Result;
using System.Linq;

namespace cyrelor.Application.Services;

public partial class UserService : IUserService, IAppService
{
    public async Task<ApiResult<UserResponse>> GetUserById(Guid id)
    {
        try
        {
            // Only the Id from the session identity is used; whether the caller is still valid is
            // decided by the query below.
            var userInfo = _currentUser.GetCurrentUser();

            // A caller who is soft-deleted or outside the current tenant yields null here and gets
            // an unauthorized result.
            var currentUser = await _context.Users
                .Where(query => query.Id == userInfo.Id && query.IsDeleted == false)
                .FilterByTenant(_tenantProvider)
                .FirstOrDefaultAsync();

            if (currentUser == null)
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");


            // Because of the tenant filter, an id from another tenant behaves exactly like a
            // missing id and ends in not found. The Select projection reads only the listed
            // values, and AsNoTracking keeps the result out of the change tracker.
            var data = await _context.Users
                .Include(u => u.Role)
                   .Include(u => u.UserTeams)
                   .ThenInclude(ut => ut.Team)
                   .Include(u => u.UserAppModules)
                   .ThenInclude(ua => ua.AppModule)
                   .Include(u => u.UserPayerTypes)
                   .ThenInclude(up => up.PayerType)
                .Where(u => u.Id == id && u.IsDeleted == false)
                .FilterByTenant(_tenantProvider)
                .AsNoTracking()
                .Select(user => new
                {
                    user.Id,
                    UserName = user.Username,
                    Email = user.Email,
                    user.Designation,
                    Role = user.Role != null ? user.Role.Name : null,
                    RoleID = user.Role != null ? (Guid?)user.Role.Id : null,
                    UserTeams = user.UserTeams
                        .Select(ut => ut.Team)
                        .Select(t => new UserTeamVM { Team = t.Name, TeamId = t.Id })
                        .ToList(),
                    user.CreatedAt,
                    user.Status,
                    AssignedPayerTypes = user.UserPayerTypes
                        .Select(rt => new AssignedPayerType { Id = rt.PayerTypeId, Name = rt.PayerType.FieldValue })
                        .ToArray(),

                    AssignedModules = user.UserAppModules
                        .Select(ua => new AssignedModule { Id = ua.AppModule.Id, Name = ua.AppModule.Title })
                        .ToArray(),
                    user.CountryCode,
                    PhoneNumber = user.PhoneNo,
                    IsPasswordSet = !string.IsNullOrEmpty(user.HashedPassword)
                })
                .FirstOrDefaultAsync();

            // Null covers ids that do not exist, are soft-deleted, or belong to another tenant.
            if (data == null)
                return ApiResult.ResponseNotFound("No User found for this id.");

            // A user with no role gets a null role name and Guid.Empty as RoleID. Status is sent
            // as its integer value, and the username and email value objects are unwrapped to
            // plain strings.
            return ApiResult.ResponseSuccess(
                new UserResponse(
                    data.Id,
                    data.UserName.UniqueName,
                    data.Email.Address,
                    data.Designation,
                    data.Role,
                    data.RoleID ?? Guid.Empty,
                    data.UserTeams,
                    data.CreatedAt,
                    (int)data.Status,
                    data.AssignedModules,
                    data.AssignedPayerTypes,
                    data.CountryCode,
                    data.PhoneNumber,
                    data.IsPasswordSet
                )
            );

        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one; otherwise the outer
            // message is returned.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
}
