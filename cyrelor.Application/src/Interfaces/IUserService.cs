/*
 * Defines the user contract. Create and update return the resulting UserResponse, and the rest
 * covers paged and dropdown listings, lookups, delete, status change, verification email resend
 * and leave updates.
 */
using cyrelor.Application.Requests.User;
using cyrelor.Application.Responses.User;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces
{
    public interface IUserService : IAppService
    {
        Task<ApiResult<UserResponse>> CreateUser(CreateUserRequest request);
        Task<ApiResult<UserResponse>> UpdateUser(UpdateUserRequest request);
        /// <summary>
        /// orderByDesc has no default here, so every caller must choose the sort direction.
        /// </summary>
        Task<ApiResult<SearchPageResponse<UserSearchOptions>>> GetAllUsers(SearchPageRequest<UserSearchOptions> request, OrderByEnums.GetAllUsersOrderBy orderBy, bool orderByDesc);
        Task<ApiResult<ICollection<UserDDLResponse>>> GetAllUsersForDDL();
        Task<ApiResult<UserResponse>> GetUserById(Guid id);
        Task<ApiResult<UserResponse>> GetUserByRoleId(Guid id);
        Task<ApiResult> DeleteUser(Guid roleID);
        /// <summary>
        /// The status flag comes before the user id in the argument order.
        /// </summary>
        Task<ApiResult> UpdateUserStatus(bool isActive, Guid userId);
        Task<ApiResult> ResendAccountVerificationEmailAsync(ResendVerificationEmailRequest request);
        Task<ApiResult> UpdateUserLeaves(CreateUserLeaveRequest request);
    }
}
