/*
 * Runs a paged user search. The search term is tested against fields of the user and of its role,
 * modules and teams through a shared paging extension. The matched users are reshaped into rows
 * with their teams, payer types and modules, sorted by the chosen column, and returned with the
 * total count in a successful result.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using cyrelor.Shared.Enums;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.User;

namespace cyrelor.Application.Services;

public partial class UserService
{
     /// <summary>
     /// By default rows sort ascending by unique name; orderByDesc only has an effect for the three
     /// columns handled in the switch below.
     /// </summary>
     public async Task<ApiResult<SearchPageResponse<UserSearchOptions>>> UsersSearchQuery(
           SearchPageRequest<UserSearchOptions> request, GetAllUsersOrderBy orderBy = GetAllUsersOrderBy.UniqueName, bool orderByDesc = false)
     {
       // Six filter functions are passed to the paging extension. Each applies Contains with the
       // search term to one target: unique name, email address, role name, any assigned module
       // title, designation, or any team name.
       var response = request.GetSearchPageResponse<User, UserSearchOptions>(q => q.Where(U=>U.Username.UniqueName.Contains(request.SearchTerm)),
                                                                             q => q.Where(U=>U.Email.Address.Contains(request.SearchTerm)),
                                                                             q => q.Where(U=>U.Role.Name.Contains(request.SearchTerm)),
                                                                             q => q.Where(U=>U.UserAppModules.Any(ua=>ua.AppModule.Title.Contains(request.SearchTerm))),
                                                                             q => q.Where(U=>U.Designation.Contains(request.SearchTerm)),
                                                                             q => q.Where(u => u.UserTeams.Any(ut => ut.Team.Name.Contains(request.SearchTerm))));

          var totalResults=await response.TotalResults;
          // Each matched user becomes an anonymous row. A missing role yields a null RoleName, and
          // HasSecurityQuestions is true only when at least one question is not soft-deleted.
          var result = (await response.Results).Select(U => new
          {
               UserId=U.Id,
               UserName = U.Username,
               UserEmail = U.Email,
               RoleName = U.Role != null ? U.Role.Name : null,
               UserTeams = U.UserTeams.Select(x => new UserTeamVM
               {
                    TeamId = x.TeamId,
                    TeamName = x.Team.Name,
                    BranchName = x.Team.Branch.Name
               }).ToList(),
               U.CreatedAt,
               U.Status,
               AssignedPayerType = U.UserCSAPayers.Select(x => new AssignedPayerType
               {
                    Field1Id = x.CSAPayer.Field1Id,
                    Field2Id = x.CSAPayer.Field2Id,
                    Field1Name = x.CSAPayer.Field1.Name,
                    Field2Name = x.CSAPayer.Field2.Name,
                    Field3Name = x.CSAPayer.Field3.Name,
                    Field4Name = x.CSAPayer.Field4.Name
               }).ToArray(),
               AssignedModule = U.UserAppModules.Select(x => new AssignedModule
               {
                    AppModuleTitle = x.AppModule.Title
               }).ToArray(),
               U.Gender,
               U.Designation,
               HasSecurityQuestions = U.SecurityQuestions.Any(x => !x.IsDeleted)
          });
          // The column and direction pick the ordering; for example, (WorkEmail, true) sorts by
          // email address descending. Every other pair, including the UniqueName default with
          // either direction, sorts ascending by unique name.
          result = (orderBy, orderByDesc) switch
          {
               (GetAllUsersOrderBy.WorkEmail, false) => result.OrderBy(x=>x.UserEmail.Address),
               (GetAllUsersOrderBy.WorkEmail, true) => result.OrderByDescending(x => x.UserEmail.Address),
               (GetAllUsersOrderBy.FullName, false) => result.OrderBy(x => x.UserName),
               (GetAllUsersOrderBy.FullName, true) => result.OrderByDescending(x=>x.UserName),
               (GetAllUsersOrderBy.CreationDate, false) => result.OrderBy(x => x.CreatedAt),
               (GetAllUsersOrderBy.CreationDate, true) => result.OrderByDescending(x => x.CreatedAt),
               _ => result.OrderBy(x => x.UserName.UniqueName),
          };

          // When nothing matched, the page fields are reported as 0; for example, totalResults 0
          // gives CurrentPage 0 and PageSize 0. The search term is echoed back in either case.
          return ApiResult<SearchPageResponse<UserSearchOptions>>.ResponseSuccess(new()
          {
               TotalResults = totalResults,
               CurrentPage = totalResults <= 0 ? 0 : request.CurrentPage,
               PageSize = totalResults <= 0 ? 0 : request.PageIndex,
               Response = result,
               SearchTerm = request.SearchTerm
          });
     }
}
