/*
 * Returns one user holding the given role, after checking that the caller's own account exists,
 * isn't soft-deleted and passes the same FilterByTenant scoping. The caller check runs first so
 * that no role lookup happens for a missing session. The role query projects the user, role,
 * teams, payer types and modules into an anonymous shape, which is then mapped into a
 * UserResponse. Every outcome, including exceptions, comes back as an ApiResult rather than a
 * throw.
 */
using System;
using System.Threading.Tasks;
using cyrelor.Application.Interfaces;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.User;
using System.Linq;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services;

public partial class UserService : IUserService, IAppService
{
    public async  Task<ApiResult<UserResponse>> GetUserByRoleId(Guid id)
    {
        try
        {
			// Only the caller's Id is read from the current user; it is re-checked against the
			// database below.
			CurrentUser userInfo = _currentUser.GetCurrentUser();
			var user = await _context.Users
					.Where(query => query.Id == userInfo.Id && query.IsDeleted == false)
					.FilterByTenant(_tenantProvider)
					.FirstOrDefaultAsync();

			// Null covers three cases: no row with the caller's Id, a row flagged IsDeleted, or a
			// row removed by FilterByTenant.
			if (user == null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }

            // FirstOrDefaultAsync yields at most one user even when several share the role, and
            // the role lookup is scoped by FilterByTenant like the caller check.
            var query =await _context.Users
                .Include(u => u.Role)
                .Include(u => u.UserTeams).ThenInclude(ut => ut.Team)
                .Include(u => u.UserAppModules).ThenInclude(ua => ua.AppModule)
                .Include(u => u.UserPayerTypes).ThenInclude(up => up.PayerType)
                .Where(u => u.RoleId == id && u.IsDeleted == false)
                .FilterByTenant(_tenantProvider)
                .AsNoTracking()
                .Select(user => new
                {
                    user.Id,
                    UserName = user.Username,
                    user.Email,
                    user.Designation,
                    Role = user.Role != null ? user.Role.Name : null,
                    RoleID = user.Role != null ? user.Role.Id : (Guid?)null,

                    UserTeams = user.UserTeams
                                    .Select(ut => ut.Team)
                                    .Select(t => new UserTeamVM
                                    {
                                        Team = t.Name,
                                        TeamId = t.Id
                                    })
                                    .ToList(),

                    user.CreatedAt,
                    user.Status,
                    AssignedPayerTypes = user.UserPayerTypes
                                        .Select(rt => new AssignedPayerType
                                        {
                                            Id = rt.PayerTypeId,
                                            Name = rt.PayerType.FieldValue
                                        }).ToArray(),
                    AssignedModules = user.UserAppModules
                                    .Select(ua => new AssignedModule()
                                    {
                                        Id = ua.AppModule.Id,
                                        Name = ua.AppModule.Title
                                    }).ToArray(),
                    user.CountryCode,
                    user.PhoneNo,
                    IsPasswordSet = !string.IsNullOrEmpty(user.HashedPassword)
                })
                .FirstOrDefaultAsync();

            // An empty result is reported as not found, not as an error.
            if (query == null)
            {
                return ApiResult.ResponseNotFound("No User found for this role.");
            }

            // A user without a role gets Guid.Empty as its role id and a null role name. The
            // Status value is passed on as its integer form.
            var response = new UserResponse(
                    query.Id,
                    query.UserName.UniqueName,
                    query.Email.Address,
                    query.Designation,
                    query.Role,                
                    query.RoleID ?? Guid.Empty,
                    query.UserTeams,
                    query.CreatedAt,
                    (int)query.Status,
                    query.AssignedModules,
                    query.AssignedPayerTypes, query.CountryCode, query.PhoneNo, query.IsPasswordSet
                    );

            return ApiResult.ResponseSuccess(response);

        }
        catch (Exception ex)
        {
            // Only one level is unwrapped: the inner exception's message is used if present,
            // otherwise the outer one.
            string errorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            return ApiResult.ResponseServerError(errorMessage);

        }
    }
    
}
