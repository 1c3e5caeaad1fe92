/*
 * Returns one page of users from the current tenant, narrowed by the chosen search option and
 * optionally sorted. The request is first mapped to a search-page object, a filter delegate is
 * picked from FilterBy, and the caller is confirmed to exist in the tenant before any listing. The
 * user query leaves out one fixed role id and any role named admin in any case, loads role, team,
 * module and payer-type data, applies the filter and ordering, then pages through
 * ToSearchPageAsync. Each paged user is shaped into a UserResponse, and that list becomes the data
 * of a response built from the same search object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.User;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    public partial class UserService
    {
        /// <summary>
        /// With orderBy set to None, orderByDesc has no effect and no OrderBy is added here.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<UserSearchOptions>>> GetAllUsers(SearchPageRequest<UserSearchOptions> request, OrderByEnums.GetAllUsersOrderBy orderBy, bool orderByDesc)
        {
            try
            {
                // The same search object is used again at the end to build the response, so the
                // paging values from the request carry through to the result.
                var search = request.MapToSearchPage<User, UserSearchOptions>();

                // User-name, display-name and email matching lowercase both sides, so case is
                // ignored. Role-name matching uses Contains as given. Every other option passes the
                // query through unchanged.
                Func<IQueryable<User>, IQueryable<User>> searchFilter = request.FilterBy switch
                {
                    UserSearchOptions.ByUserName => query => query.Where(x => x.Username.UniqueName.ToLower().Contains(request.SearchTerm.ToLower())),
                    UserSearchOptions.ByDisplayName => query => query.Where(x => x.FullName.ToLower().Contains(request.SearchTerm.ToLower())),
                    UserSearchOptions.ByEmail => query => query.Where(x => x.Email.Address.ToLower().Contains(request.SearchTerm.ToLower())),
                    UserSearchOptions.ByRoleName => query => query.Where(x => x.Role.Name.Contains(request.SearchTerm)),
                    _ => query => query,
                };

                var UserInfo = _currentUser.GetCurrentUser();

                // The id lookup also goes through the tenant filter, so a user id from another
                // tenant finds nothing and returns a bad request before any listing is done.
                var loginUserInfo = await _context.Users.FilterByTenant(_tenantProvider).Where(query => query.Id == UserInfo.Id).FirstOrDefaultAsync();

                if (loginUserInfo == null)
                {
                    return ApiResult.ResponseBadRequest("There is no active user session found. Please log in to continue.");
                }


                // The includes load related data for the projection below, and ApplyDynamicFilter
                // adds searchFilter only after the role exclusions.
                var usersQuery = _context.Users.FilterByTenant(_tenantProvider)
                .Where(query => query.RoleId != Guid.Parse("5DD9A762-4FC8-4DC5-B1EB-4B3E919DA27A"))
                .Where(query => query.Role.Name.ToLower() != "Admin".ToLower())
                .AsNoTracking()
                .Include(u => u.Role)
                .Include(u => u.UserTeams)
                    .ThenInclude(ut => ut.Team)
                .Include(u => u.UserAppModules.OrderBy(x => x.AppModule.Title))
                    .ThenInclude(ua => ua.AppModule)
                .Include(u => u.UserPayerTypes)
                    .ThenInclude(up => up.PayerType)
                .ApplyDynamicFilter(searchFilter);


                if (orderBy != OrderByEnums.GetAllUsersOrderBy.None)
                {
                    switch (orderBy)
                    {
                        case OrderByEnums.GetAllUsersOrderBy.UserName:
                            usersQuery = orderByDesc
                                ? usersQuery.OrderByDescending(u => u.Username.UniqueName)
                                : usersQuery.OrderBy(u => u.Username.UniqueName);
                            break;
                        case OrderByEnums.GetAllUsersOrderBy.RoleName:
                            // This case sorts by the title of each user's first UserAppModule, not
                            // by the role's name.
                            usersQuery = orderByDesc
                                ? usersQuery.OrderByDescending(u => u.UserAppModules.FirstOrDefault().AppModule.Title)
                                : usersQuery.OrderBy(u => u.UserAppModules.FirstOrDefault().AppModule.Title);
                            break;
                        case OrderByEnums.GetAllUsersOrderBy.Role:
                            // This sorts on the Role navigation itself, and the Desigination case
                            // below sorts on the Designation column.
                            usersQuery = orderByDesc
                                ? usersQuery.OrderByDescending(u => u.Role)
                                : usersQuery.OrderBy(u => u.Role);
                            break;
                        case OrderByEnums.GetAllUsersOrderBy.Desigination:
                            usersQuery = orderByDesc
                                ? usersQuery.OrderByDescending(u => u.Designation)
                                : usersQuery.OrderBy(u => u.Designation);
                            break;
                    }

                }

                // Paging runs here, after filtering and ordering, so each page holds sorted and
                // filtered rows.
                var searchUsers = await usersQuery.ToSearchPageAsync(search);

                // Teams whose link has IsDeleted set to true are dropped. A missing Role gives a
                // null Role and RoleID, and IsPasswordSet only reports whether HashedPassword is
                // non-empty, so the hash itself is never selected.
                var query = searchUsers.Data.Select(user => new
                {
                    user.Id,
                    user.Username,
                    user.Email,
                    user.Designation,
                    Role = user.Role != null ? user.Role.Name : null,
                    RoleID = user.Role != null ? (Guid?)user.Role.Id : null,
                    UserTeams = user.UserTeams
                        .Where(ut => ut.IsDeleted == false)
                        .Select(ut => ut.Team)
                        .Select(t => new UserTeamVM
                        {
                            Team = t.Name,
                            TeamId = t.Id
                        }).ToList(),
                    user.CreatedAt,
                    user.Status,
                    AssignedPayerTypes = user.UserPayerTypes.Select(rt => new AssignedPayerType
                    {
                        Id = rt.PayerTypeId,
                        Name = rt.PayerType.FieldValue
                    }).ToArray(),
                    AssignedModules = user.UserAppModules.Select(ua => new AssignedModule
                    {
                        Id = ua.AppModule.Id,
                        Name = ua.AppModule.Title
                    }).ToArray(),
                    user.CountryCode,
                    user.PhoneNo,
                    IsPasswordSet = !string.IsNullOrEmpty(user.HashedPassword)
                }).ToListAsync();

                // The projection above only builds a pending ToListAsync call, and it is awaited
                // here.
                var userRows = await query;

                // An empty page, such as a page number past the last page, returns not-found
                // rather than an empty success.
                if (!userRows.Any())
                {
                    return ApiResult.ResponseNotFound("No User Found!");
                }

                var list = new List<UserResponse>();
                foreach (var userItem in userRows)
                {
                    // A null role name becomes "" and a null role id becomes Guid.Empty, and
                    // Status is passed as its int value.
                    list.Add(new UserResponse(userItem.Id, userItem.Username?.UniqueName, userItem.Email.Address,userItem.Designation, userItem.Role ?? "", userItem.RoleID ?? Guid.Empty, userItem.UserTeams, userItem.CreatedAt, (int)userItem.Status, userItem.AssignedModules, userItem.AssignedPayerTypes, userItem.CountryCode, userItem.PhoneNo,userItem.IsPasswordSet));
                }

                // The response takes its paging details from the search object, and its Data is
                // then replaced with the built list.
                var searchPageResponse = search.MapToSearchPageResponse<User, UserSearchOptions>();
                searchPageResponse.Data = list;

                return ApiResult.ResponseSuccess(searchPageResponse);
            }
            catch (Exception ex)
            {
                // The inner exception's message is used when there is one, which often holds the
                // underlying database error instead of a general wrapper message.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
