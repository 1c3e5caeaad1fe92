/*
 * Serves two read operations for the signed-in user, each starting with a lookup of the current
 * user that is scoped to the tenant and excludes soft-deleted rows. The search-options method
 * hands that user, which may be null, to the query helper. GetUserAsync uses it only as a session
 * check and then loads the requested user by id within the same tenant. That user becomes a
 * UserResponse with team, payer and module data, and any exception is turned into a server-error
 * result.
 */
using CsvHelper;
using CsvHelper.Configuration;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.CarePackage;
using cyrelor.Application.Responses.Payer;
using cyrelor.Application.Responses.User;
using cyrelor.Domain.Entities.PayerAggregate.Enities;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.ValueObjects;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.FileWriterHelper;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Infrastructure.Settings;
using cyrelor.Infrastructure.Validators;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.User;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    public partial class UserService : IUserService, IAppService
    {
    public async Task<ApiResult<SearchPageResponse<UserSearchOptions>>> GetUserPageSearchOptionsAsync(UserSearchOptionsRequest request)
    {
        // The caller's identity comes from the current-user accessor, but the database row is what
        // gets passed on, so a deleted or other-tenant account reaches the helper as null.
        var userInfo = _currentUser.GetCurrentUser();
        var user = await _context.Users.Where(query => query.Id == userInfo.Id
                                       && query.IsDeleted == false)
                                       .FilterByTenant(_tenantProvider)
                                       .FirstOrDefaultAsync();

        // The helper's result is wrapped as success regardless of its content, so every outcome of
        // this method is a success response.
        return ApiResult.ResponseSuccess(await _userQueryHelper.GetPageOptionaAsync(request, user));
    }
    public async Task<ApiResult<UserResponse>> GetUserAsync(Guid id)
    {
        try
        {
            var userInfo = _currentUser.GetCurrentUser();
            var user = await _context.Users.Where(query => query.Id == userInfo.Id
                                       && query.IsDeleted == false)
                                       .FilterByTenant(_tenantProvider)
                                       .FirstOrDefaultAsync();
            // A missing row means the token's user is deleted or outside the current tenant, and
            // that is reported as unauthorized rather than not found.
            if (user == null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }
            // The target user is projected into an anonymous shape with no tracking, so the read
            // does not attach entities to the context.
            var result = await _context.Users.Where(u => u.Id == id)
                .Include(u => u.Role)
                .Include(u => u.UserTeams)
                .ThenInclude(ut => ut.Team)
                .ThenInclude(x => x.AssignedPayer)
                .Include(u => u.UserTeams)
                .ThenInclude(ut => ut.Team)
                .ThenInclude(x => x.AssignedModules)
                .FilterByTenant(_tenantProvider)
                .AsNoTracking()
                .Select(user => new
                {
                    user.Id,
                    user.Username,
                    user.Email,
                    user.FirstName,
                    user.LastName,
                    user.RoleId,
                    user.UserTeams,
                    user.CreationTime,
                    user.Status,
                    user.Team.AssignedPayer,
                    user.Team.AssignedModules,
                    user.PhoneNumber,
                    user.PrimaryAgentName
                })
                .FirstOrDefaultAsync();

            // A null projection, meaning no user with this id in the tenant, yields a bad-request
            // result with a fixed message.
            return result != null
                ? ApiResult.ResponseSuccess(new UserResponse(
                    result.Id,
                    result.Username,
                    result.Email,
                    result.FirstName,
                    result.LastName,
                    result.RoleId,
                    result.UserTeams.Select(user => new UserTeamVM
                    {
                        Id = user.TeamId,
                        Name = user.Team.Name
                    }).ToList(),
                    result.CreationTime,
                    result.Status,
                    _mapper.Map<AssignedPayerType[]>(result.AssignedPayer),
                    _mapper.Map<AssignedModule[]>(result.AssignedModules),
                    result.PhoneNumber,
                    result.PrimaryAgentName))
                :
                ApiResult.ResponseBadRequest("User not found.");
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred, since the outer message is often a
            // generic wrapper from the data layer.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }

    }
    }
}
