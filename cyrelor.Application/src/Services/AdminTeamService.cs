/*
 * Manages teams for the signed-in user within the current tenant: creating a team with its member
 * and module links, listing teams paged or for a dropdown, reading one, soft-deleting one and
 * replacing its links. Every query passes through FilterByTenant, and every Teams query also
 * requires CreatedById to match the current user, so a user only reaches teams they created.
 * Membership and module access are stored as UserTeam and TeamAppModule rows that are flagged
 * IsDeleted rather than removed, and reads drop flagged rows when building responses. Each public
 * method wraps its work in a try block and turns any exception into a server-error ApiResult.
 */
using FluentValidation.Validators;
using MediatR;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Role;
using cyrelor.Application.Requests.Team;
using cyrelor.Application.Responses.Role;
using cyrelor.Application.Responses.Team;
using cyrelor.Application.Responses.User;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Formats.Asn1;
using System.Linq;
using System.Threading.Tasks;


namespace cyrelor.Application.Services
{
    /// <summary>
    /// One class serves three service interfaces; all of its methods share the same context, user
    /// and tenant sources injected below.
    /// </summary>
    public class AdminTeamService : IAdminTeamService, ITeamService, IAppService
    {
        /// <summary>
        /// EF Core context used for every read and write here; changes are only persisted when
        /// SaveChangesAsync runs.
        /// </summary>
        private readonly DatabaseContext _context;
        /// <summary>
        /// Source of the caller's user Id, which scopes every team lookup to teams that user
        /// created.
        /// </summary>
        private readonly ICurrentUserProvider _currentUser;
        /// <summary>
        /// Passed to FilterByTenant on every query so rows from other tenants are never matched.
        /// </summary>
        private readonly ITenantProvider _tenantProvider;

        public AdminTeamService(DatabaseContext context, ICurrentUserProvider currentUser, ITenantProvider tenantProvider)
        {
            _context = context;
            _currentUser = currentUser;
            _tenantProvider = tenantProvider;
        }

        /// <summary>
        /// Validates the request, checks that every referenced user and module exists in the
        /// tenant, then writes the team and its link rows.
        /// </summary>
        public async Task<ApiResult> CreateTeam(CreateTeamRequest request)
        {
            try
            {
                await request.ValidateAsync();
                if (!request.IsValid)
                {
                    // Validation failures return before any database work, carrying the
                    // validator's error list.
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                }

                // The user Id from the session must still resolve to a user row in this tenant;
                // that row's Id becomes CreatedById.
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

                if (user == null)
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");

                // One query per Id; the first Id without a match stops the whole request with a
                // Conflict naming that Id, and nothing has been written yet.
                foreach (var item in request.UserIds)
                {
                    var userFound = await _context.Users.Where(u => u.Id == item).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                    if (userFound is null) { return ApiResult.ResponseConflict($"No User Found against user id {item}"); }
                }

                foreach (var item in request.ModuleIds)
                {
                    var moduleFound = await _context.AppModules.Where(u => u.Id == item).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                    if (moduleFound is null) { return ApiResult.ResponseConflict($"No Module Found against module id {item}"); }
                }

                var entity = new Team()
                {
                    Name = request.TeamName,
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = user.Id
                };
                _context.Teams.Add(entity);
                // The team is saved on its own first; the link rows built below take entity.Id as
                // it stands after this save.
                await _context.SaveChangesAsync();

                // With empty UserIds or ModuleIds these loops add nothing, and the team is saved
                // with no links of that kind; GetTeams will then leave it out, since it requires
                // at least one of each.
                List<UserTeam> listUserTeam = new List<UserTeam>();
                List<TeamAppModule> listTeamModule = new List<TeamAppModule>();
                foreach (var item in request.UserIds)
                {
                    listUserTeam.Add(new UserTeam()
                    {
                        UserId = item,
                        TeamId = entity.Id,
                        CreatedAt = DateTime.Now,
                        IsDeleted = false
                    });
                }
                foreach (var item in request.ModuleIds)
                {
                    listTeamModule.Add(new TeamAppModule()
                    {
                        ModuleId = item,
                        TeamId = entity.Id,
                        CreatedAt = DateTime.Now,
                        IsDeleted = false
                    });
                }

                _context.UserTeams.AddRange(listUserTeam.ToArray());
                _context.TeamModules.AddRange(listTeamModule.ToArray());

                // Second save writes all member and module links together.
                await _context.SaveChangesAsync();

                return ApiResult.ResponseSuccess($"Team is added successfully");
            }
            catch (Exception e)
            {
                // Errors are reported by message only, preferring the inner exception's message,
                // which for database errors usually holds the provider's detail.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Returns one page of the caller's teams, optionally filtered by the field named in
        /// FilterBy, and maps each team to a response with its active users and modules.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<TeamSearchOptions>>> GetTeams(SearchPageRequest<TeamSearchOptions> request)
        {
            try
            {
                // Converts the paging and sorting part of the request into the form
                // ToSearchPageAsync expects.
                var searchPage = request.MapToSearchPage<Team, TeamSearchOptions>();


                var userInfo = _currentUser.GetCurrentUser();
                var userId = userInfo.Id;

                // The search term is parsed only when filtering by that date field; a parse
                // failure leaves default(DateTime), and a parsed value is cut to its day so the
                // time part of the term is ignored.
                DateTime createdAt = request.FilterBy == TeamSearchOptions.createdAt ? DateTime.TryParse(request.SearchTerm, out var createdand) ? createdand.Date : default : default;
                DateTime updatedAt = request.FilterBy == TeamSearchOptions.updatedAt ? DateTime.TryParse(request.SearchTerm, out var update) ? update.Date : default : default;

                // Builds the filter applied by ToSearchPageAsync; FilterBy Id and any unlisted
                // option leave the query unfiltered.
                Func<IQueryable<Team>, IQueryable<Team>> filterQuery = request.FilterBy switch
                {
                    TeamSearchOptions.Id => q => q,
                    TeamSearchOptions.name => q => q.Where(t => t.Name.Contains(request.SearchTerm)),
                    TeamSearchOptions.createdAt => q => q.Where(t => t.CreatedAt.Date == createdAt),
                    TeamSearchOptions.updatedAt => q => q.Where(t => t.UpdatedAt >= updatedAt && t.UpdatedAt < updatedAt.AddDays(1)),
                    TeamSearchOptions.users =>
                        q => q.Where(u => u.UserTeams.Any(ut => ut.IsDeleted == false && ut.User.FullName.Contains(request.SearchTerm))),
                    _ => q => q
                };

                // Teams must be active, created by the caller, and have at least one user link and
                // one module link; Any() here does not look at the links' IsDeleted flag, so a
                // team whose links are all flagged still qualifies and is returned with empty
                // arrays.
                var list = await _context.Teams.Where(x => x.IsDeleted == false && x.CreatedById == userId && x.UserTeams.Any() && x.Modules.Any())
                    .Include(x => x.UserTeams)
                    .ThenInclude(x => x.User)
                    .Include(x => x.Modules)
                    .ThenInclude(x => x.Module)
                    .FilterByTenant(_tenantProvider)
                    .AsQueryable()
                    .ToSearchPageAsync(searchPage, filterQuery);

                // An empty page is reported as NotFound rather than a success with no rows.
                if (list == null || !list.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Teams Found!");
                }
                var data = list.Data.ToList();

                List<TeamResponse> listData = new List<TeamResponse>();

                foreach (var item in data)
                {
                    listData.Add(new TeamResponse()
                    {
                        Id = item.Id,
                        CreatedAt = item.CreatedAt,
                        Name = item.Name,
                        TeamUsers = item.UserTeams?
                            .Where(x => !x.IsDeleted)
                            .Select(x => x.User)
                            .ToList()
                            .Select(x => new TeamUserDetails()
                            {
                                Id = x.Id,
                                FullName = x.FullName,

                            }).ToArray(),




                        TeamModules = item.Modules?
                        .Where(x => !x.IsDeleted)
                        .Select(x => x.Module)
                        .ToList()
                        .Select(x => new TeamModulesDetails()
                        {
                            Id = x.Id,
                            ModuleName = x.Title
                        }).ToArray()
                    });
                }

                // Paging metadata is taken from the query result, then Data is replaced with the
                // mapped responses.
                var searchPageResponse = list.MapToSearchPageResponse();
                searchPageResponse.Data = listData;
                return ApiResult.ResponseSuccess<SearchPageResponse<TeamSearchOptions>>(searchPageResponse);

            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Returns a flat Id and Name list of the caller's active teams for a dropdown.
        /// </summary>
        public async Task<ApiResult<ICollection<TeamResponseForDDL>>> GetTeamsForDDL()
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();
                var userId = userInfo.Id;

                // Unlike GetTeams this only requires some user link and no module link, so teams
                // without modules still appear here.
                var list = await _context.Teams.Where(x => x.IsDeleted == false && x.CreatedById == userId && x.UserTeams.Any())
                    .Include(x => x.UserTeams)
                    .ThenInclude(x => x.User)
                    .FilterByTenant(_tenantProvider)
                    .ToListAsync();

                // No matching teams yields NotFound instead of an empty list.
                if (list == null || !list.Any())
                {
                    return ApiResult.ResponseNotFound("No Teams Found!");
                }
                var data = list.ToList();

                ICollection<TeamResponseForDDL> listdata = new List<TeamResponseForDDL>();

                foreach (var item in data)
                {
                    listdata.Add(new TeamResponseForDDL()
                    {
                        Id = item.Id,
                        Name = item.Name
                    });
                }

                return ApiResult.ResponseSuccess<ICollection<TeamResponseForDDL>>(listdata);

            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Loads one of the caller's active teams by Id with its users and modules, in the same
        /// shape GetTeams returns.
        /// </summary>
        public async Task<ApiResult<TeamResponse>> GetTeamById(Guid Id)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();
                var userId = userInfo.Id;
                // Matches only when the Id belongs to a non-deleted team created by the caller in
                // this tenant; a team owned by someone else is reported the same way as a missing
                // one.
                var Team = _context.Teams.Where(x => x.IsDeleted != true && x.CreatedById == userId && x.Id == Id)
                    .Include(x => x.UserTeams)
                    .ThenInclude(x => x.User)
                    .Include(x => x.Modules)
                    .ThenInclude(x => x.Module)
                    .FilterByTenant(_tenantProvider)
                    .FirstOrDefault();
                

                if (Team == null)
                {
                    return ApiResult.ResponseNotFound();
                }

                // Soft-deleted user and module links are left out of the response.
                var teamResponse = new TeamResponse()
                {
                    Id = Team.Id,
                    CreatedAt = Team.CreatedAt,
                    Name = Team.Name,
                    TeamUsers = Team.UserTeams?
                            .Where(x => !x.IsDeleted)
                            .Select(x => x.User)
                            .ToList()
                            .Select(x => new TeamUserDetails()
                            {
                                Id = x.Id,
                                FullName = x.FullName,

                            }).ToArray(),
                    TeamModules = Team.Modules?
                                .Where(x => !x.IsDeleted)
                                .Select(x => x.Module)
                                .ToList()
                                .Select(x => new TeamModulesDetails()
                                {
                                    Id = x.Id,
                                    ModuleName = x.Title
                                }).ToArray()
                };

                return ApiResult<ApiResult>.ResponseSuccess<TeamResponse>(teamResponse);
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Soft-deletes one of the caller's teams together with all of its user and module links in
        /// a single save.
        /// </summary>
        public async Task<ApiResult> DeleteTeam(Guid Id)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();
                var userId = userInfo.Id;
                var entity = _context.Teams.Where(x => x.IsDeleted != true && x.CreatedById == userId && x.Id == Id)
                            .Include(x => x.UserTeams).Include(x => x.Modules).FilterByTenant(_tenantProvider)
                            .FirstOrDefault();

                // A missing team, or one not created by the caller, is reported as BadRequest
                // here.
                if (entity == null)
                {
                    return ApiResult.ResponseBadRequest("No Team found with given Id");
                }

                // Rows stay in the table; setting IsDeleted keeps the team out of every query in
                // this class, since each filters on that flag.
                entity.IsDeleted = true;
                _context.Teams.Update(entity);

                var userTeams = entity.UserTeams?.ToArray();
                var teamModules = entity.Modules?.ToArray();

                // Links loaded through Include are flagged in place, so the one SaveChangesAsync
                // below writes the team and link changes together.
                if (userTeams != null)
                {
                    foreach (var item in userTeams)
                    {
                        item.IsDeleted = true;
                    }
                }
                _context.UserTeams.UpdateRange(userTeams);
                if (teamModules != null)
                {
                    foreach (var item in teamModules)
                    {
                        item.IsDeleted = true;
                    }
                }

                await _context.SaveChangesAsync();

                return ApiResult.ResponseSuccess($"Team Deleted Successfully");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Replaces a team's name and its whole set of user and module links; existing links are
        /// flagged deleted and fresh ones are added for the Ids in the request.
        /// </summary>
        public async Task<ApiResult> UpdateTeam(UpdateTeamRequest request)
        {
            try
            {
                await request.ValidateAsync();
                if (!request.IsValid)
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                }
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

                if (user == null)
                    return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");

                // A null UserIds or ModuleIds skips that check; unlike in CreateTeam, null is
                // allowed here.
                if (request.UserIds != null)
                {
                    foreach (var item in request.UserIds)
                    {
                        var userFound = await _context.Users.Where(u => u.Id == item).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                        if (userFound is null) { return ApiResult.ResponseConflict($"No User Found against user id {item}"); }
                    }
                }

                if (request.ModuleIds != null)
                {
                    foreach (var item in request.ModuleIds)
                    {
                        var moduleFound = await _context.AppModules.Where(u => u.Id == item).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                        if (moduleFound is null) { return ApiResult.ResponseConflict($"No Module Found against module id {item}"); }
                    }
                }

                // The team is looked up only after all Ids are checked, so a missing user or
                // module returns Conflict before the team's existence is tested.
                var existTeam = _context.Teams.Where(x => x.IsDeleted != true && x.CreatedById == user.Id && x.Id == request.Id)
                        .Include(x => x.UserTeams)
                        .Include(x => x.Modules)
                        .FilterByTenant(_tenantProvider).FirstOrDefault();
                if (existTeam == null)
                {
                    return ApiResult.ResponseNotFound("Team with given Guid not found in db");
                }
                // UpdatedAt is set on every successful update; it is what the updated search
                // filter in GetTeams compares against.
                existTeam.Name = request.TeamName;
                existTeam.UpdatedAt = DateTime.UtcNow;
                _context.Teams.Update(existTeam);

                var userTeams = existTeam.UserTeams;
                var teamModules = existTeam.Modules;

                //remove team users
                foreach (var item in userTeams)
                {
                    item.IsDeleted = true;
                }
                //remove team modules
                foreach (var item in teamModules)
                {
                    item.IsDeleted = true;
                }
                _context.UserTeams.UpdateRange(userTeams);
                _context.TeamModules.UpdateRange(teamModules);

                List<UserTeam> listUserTeam = new List<UserTeam>();
                List<TeamAppModule> listTeamModule = new List<TeamAppModule>();
                // When UserIds is null no new member rows are added, so after the flagging above
                // the team ends up with no active members; ModuleIds behaves the same way for
                // modules.
                if (request.UserIds != null)
                {
                    foreach (var item in request.UserIds)
                    {
                        listUserTeam.Add(new UserTeam()
                        {
                            UserId = item,
                            TeamId = existTeam.Id,
                            CreatedAt = DateTime.Now,
                            IsDeleted = false
                        });
                    }
                    _context.UserTeams.AddRange(listUserTeam.ToArray());
                }

                if (request.ModuleIds != null)
                {
                    foreach (var item in request.ModuleIds)
                    {
                        listTeamModule.Add(new TeamAppModule()
                        {
                            ModuleId = item,
                            TeamId = existTeam.Id,
                            CreatedAt = DateTime.Now,
                            IsDeleted = false
                        });
                    }
                    _context.TeamModules.AddRange(listTeamModule.ToArray());
                }

                // Flagging the old links, adding the new ones and renaming the team are all
                // written in this one save.
                await _context.SaveChangesAsync();

                return ApiResult.ResponseSuccess($"Team is updated successfully");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }
    }
}
