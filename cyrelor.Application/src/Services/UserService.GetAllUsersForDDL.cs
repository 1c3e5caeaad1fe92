/*
 * Returns every non-deleted user of the current tenant as id and unique-name pairs for a drop-down
 * list. It does this only after confirming that the caller's own account is still active in that
 * tenant. Any exception becomes a server-error result instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Responses.User;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    /// <summary>
    /// Moved here from UserService.GetUserAsync.cs, whose other members were written against
    /// another code base.
    /// </summary>
    public partial class UserService
    {
    public async Task<ApiResult<ICollection<UserDDLResponse>>> GetAllUsersForDDL()
    {
        try
        {
            var userInfo = _currentUser.GetCurrentUser();
            // Both lookups go through FilterByTenant, so a session whose user is deleted or
            // belongs to another tenant yields null here.
            var user = await _context.Users.Where(query => query.Id == userInfo.Id
                                       && query.IsDeleted == false)
                                       .FilterByTenant(_tenantProvider)
                                       .FirstOrDefaultAsync();
            if (user == null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }
            // The projection reads only Id and Username, and the rows come back untracked.
            var users = await _context.Users
                .Where(u => u.IsDeleted == false)
                .Include(u => u.Role)
                .Include(u => u.UserTeams)
                .ThenInclude(ut => ut.Team)
                .FilterByTenant(_tenantProvider)
                .AsNoTracking()
                .Select(user => new
                {
                    user.Id,
                    UserName = user.Username
                })
                .ToListAsync();

            var result = new List<UserDDLResponse>();
            foreach (var u in users)
            {
                // A user with no Username gets a null name rather than being skipped.
                result.Add(new UserDDLResponse(u.Id, u.UserName?.UniqueName));
            }

            return ApiResult.ResponseSuccess((ICollection<UserDDLResponse>)result);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one, so the result carries
            // the underlying cause instead of the wrapper's text.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
    }
}
