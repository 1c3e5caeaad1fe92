/*
 * Manages appeal scripts: creating, reading, updating, changing status, deleting and listing them.
 * Single-record operations go through the script repository. Writes stamp local time and the
 * current user's id, or Guid.Empty when no user is resolved. The filtered search and the dropdown
 * list instead query the database context directly, restricted by tenant. The search picks a
 * filter delegate from the chosen field and search term, then applies it and an optional sort
 * before paging. It then maps each entity to a response carrying the creator's full name. Every
 * outcome, including errors, is wrapped in an ApiResult.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces.AppealManagement;
using cyrelor.Application.Requests.AppealManagement.AppealScript;
using cyrelor.Application.Responses.AppealManagement;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories.AppealManagement;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services.AppealManagement
{


    public class AppealScriptService : IAppealScriptService, IAppService
    {
        private readonly ICurrentUserProvider _currentUserProvider;
        /// <summary>
        /// Used for lookups and writes by id.
        /// </summary>
        private readonly IAppealScriptRepository _AppealScriptRepository;
        /// <summary>
        /// Used for the queries that need tenant filtering or related-entity includes.
        /// </summary>
        private readonly DatabaseContext _context;
        private readonly ITenantProvider _tenantProvider;


        public AppealScriptService(ICurrentUserProvider currentUserProvider, IAppealScriptRepository AppealScriptRepository, DatabaseContext context, ITenantProvider tenantProvider)
        {
            _currentUserProvider = currentUserProvider;
            _AppealScriptRepository = AppealScriptRepository;
            _context = context;
            _tenantProvider = tenantProvider;
        }
        public async Task<ApiResult<bool>> AddAppealScript(CreateAppealScriptRequest request)
        {
            // Only the name is required; ScriptContent may be null or empty and is stored as
            // given.
            if (string.IsNullOrEmpty(request.ScriptName))
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Script name!");
            }

            // New scripts start active with no update time. UpdatedById starts as Guid.Empty
            // rather than null.
            var Appeal = new Domain.Entities.AppealManagement.AppealScript
            {
                ScriptName = request.ScriptName,
                ScriptContent = request.ScriptContent,
                CreatedAt = DateTime.Now,
                UpdatedAt = null,
                CreatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty,
                IsActive = true,
                UpdatedById = Guid.Empty,
            };

            _AppealScriptRepository.Add(Appeal);

            return ApiResult.ResponseSuccess("Appeal Script created successfully!");
        }

        public async Task<ApiResult<bool>> DeleteAppealScript(Guid id)
        {
            // An empty id is rejected before the repository is called. A false return from
            // DeleteAppealScript is reported as a server error, not as not-found.
            if (id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Appeal Script Id!");
            }
            if (await _AppealScriptRepository.DeleteAppealScript(id))
            {
                return ApiResult.ResponseSuccess("Appeal Script deleted successfully!");
            }
            return ApiResult.ResponseServerError("An error occurred while deleting the appeal script!");
        }

        public async Task<ApiResult<Domain.Entities.AppealManagement.AppealScript>> GetAppealScriptById(Guid id)
        {
            var Appeal = await _AppealScriptRepository.GetByIdAsync(id);
            // A missing script is answered with bad request and the same message the update paths
            // use.
            if (Appeal == null)
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Appeal Script Id!");
            }
            return ApiResult.ResponseSuccess<Domain.Entities.AppealManagement.AppealScript>(Appeal);
        }

        public async Task<ApiResult<bool>> UpdateAppealScript(UpdateAppealScriptRequest request)
        {
            var Appeal = await _AppealScriptRepository.GetByIdAsync(request.Id);
            if (Appeal != null)
            {
                // Name, content and active flag are overwritten wholesale from the request.
                // CreatedAt and CreatedById keep their stored values.
                Appeal.ScriptName = request.ScriptName;
                Appeal.ScriptContent = request.ScriptContent;
                Appeal.IsActive = request.IsActive;
                Appeal.UpdatedAt = DateTime.Now;
                Appeal.UpdatedById = _currentUserProvider.GetCurrentUser()?.Id ?? Guid.Empty;
                _AppealScriptRepository.Update(Appeal);
                return ApiResult.ResponseSuccess("Appeal Script updated successfully!");
            }
            return ApiResult.ResponseBadRequest("Please enter a valid Appeal Script Id!");
        }

        public async Task<ApiResult<SearchPageResponse<AppealScriptSearchOptions>>> GetAppealScriptsByFilter(
       SearchPageRequest<AppealScriptSearchOptions> request, OrderByEnums.AppealScriptsOrderBy orderBy, bool orderByDesc = true)
        {
            try
            {
                // Paging and sort settings are converted to an entity search page up front;
                // ToSearchPageAsync consumes it after filtering and ordering.
                var searchPage = request.MapToSearchPage<
                    Domain.Entities.AppealManagement.AppealScript,
                    AppealScriptSearchOptions>();

                // GetCurrentUser is dereferenced without a null check. If no user is resolved, the
                // exception ends in the catch below as a server error.
                var userId = _currentUserProvider.GetCurrentUser().Id;
                DateTime StartDate, EndDate;

                // Only a CreatedAt filter parses the search term as a date range. For other fields
                // the range is set to MinValue to MaxValue, and the chosen filter never reads it.
                if (request.FilterBy != AppealScriptSearchOptions.CreatedAt)
                {
                    DateTime minDate = DateTime.MinValue, maxDate = DateTime.MaxValue;
                    (EndDate, StartDate) = (maxDate, minDate);
                }

                else

                {
                    (StartDate, EndDate) = IAppService.ParseDateRange(request.SearchTerm);
                }

                // The explicit cast on the first arm fixes the delegate type for the remaining
                // lambdas. ScriptName and ScriptContent match the raw term with Contains.
                // CreatedAt compares calendar dates only, so a range ending on the 10th includes a
                // script created at 23:59 on the 10th. Any other option leaves the query
                // unchanged.
                var searchFilters = request.FilterBy switch
                {
                    AppealScriptSearchOptions.ScriptName => (Func<IQueryable<Domain.Entities.AppealManagement.AppealScript>, IQueryable<Domain.Entities.AppealManagement.AppealScript>>)(q =>
                        q.Where(r => r.ScriptName.Contains(request.SearchTerm))),

                    AppealScriptSearchOptions.ScriptContent => q => q.Where(r => r.ScriptContent.Contains(request.SearchTerm)),

                    AppealScriptSearchOptions.CreatedAt => q => q.Where(r => r.CreatedAt.Date >= StartDate.Date && r.CreatedAt.Date <= EndDate.Date),
                    _ => q => q
                };

                // Apply filters and OrderBy before calling ToSearchPageAsync

                var query = _context.AppealScripts.FilterByTenant(_tenantProvider).Include(x=>x.CreatedBy)
                        .AsQueryable().ApplyDynamicFilter(searchFilters);

                // None keeps the database order. The default direction is descending, so CreatedAt
                // without an explicit flag lists newest first.
                if (orderBy != OrderByEnums.AppealScriptsOrderBy.None)
                {
                    query = orderBy switch
                    {
                        OrderByEnums.AppealScriptsOrderBy.ScriptName => orderByDesc ? query.OrderByDescending(u => u.ScriptName) : query.OrderBy(u => u.ScriptName),
                        OrderByEnums.AppealScriptsOrderBy.ScriptContent => orderByDesc ? query.OrderByDescending(u => u.ScriptContent) : query.OrderBy(u => u.ScriptContent),
                        OrderByEnums.AppealScriptsOrderBy.CreatedAt => orderByDesc ? query.OrderByDescending(u => u.CreatedAt) : query.OrderBy(u => u.CreatedAt),
                        _ => query
                    };
                }

                // Paging runs last, after the tenant filter, the CreatedBy include, the field
                // filter and the sort.
                var result = await query.ToSearchPageAsync(searchPage);

                // An empty page is reported as not-found, including a page number past the last
                // match.
                if (result == null || !result.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Scripts Found!");
                }

                var AppealData = result.Data.ToList();

                // Check if the resulting data list is still null or empty
                if (!AppealData.Any())
                {
                    return ApiResult.ResponseNotFound("No Scripts Found!");
                }
                // Calculate total records
                var totalRecords = AppealData.Count();

                // Map the data to Appeal Script response
                var AppealList = new List<AppealScriptResponse>();


                // CreatedBy is loaded by the Include above. The creator name falls back to an
                // empty string when that navigation is null.
                foreach (var item in AppealData)
                {
                    AppealList.Add(new AppealScriptResponse(item.Id,
                        item.ScriptName, item.ScriptContent,
                        item?.CreatedById, item.CreatedBy?.FullName ?? string.Empty, item?.UpdatedById, item.CreatedAt, item.UpdatedAt, item.IsActive));
                }

                // Create paginated response
                var response = result.MapToSearchPageResponse<Domain.Entities.AppealManagement.AppealScript, AppealScriptSearchOptions>();
                // Only Data is replaced with the mapped items. The rest of the response comes from
                // the mapping of the search result.
                response.Data = AppealList;

                // Return paginated result
                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception ex)
            {
                // The message of the first inner exception, when present, is returned in place of
                // the outer one.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }

        public async Task<ApiResult<bool>> UpdateAppealScriptStatus(Guid id, bool status)
        {
            // The id is checked for emptiness first, so an empty id never reaches the repository
            // lookup.
            if (id == Guid.Empty)
            {
                return ApiResult.ResponseBadRequest("Please enter a valid Appeal Script Id!");
            }

            var appealScript = await _AppealScriptRepository.GetByIdAsync(id);
            if (appealScript != null)
            {
                // Only IsActive changes. Unlike UpdateAppealScript, UpdatedAt and UpdatedById keep
                // their previous values.
                appealScript.IsActive = status;
                _AppealScriptRepository.Update(appealScript);
                return ApiResult.ResponseSuccess("Appeal Script status updated successfully!");
            }
            return ApiResult.ResponseServerError("An error occurred while deleting the appeal Script!");
        }

        public async Task<ApiResult<List<EmbeddedValueDto>>> GetAppealScriptsForDDL()
        {
            // Loads every script of the current tenant with no IsActive filter, so inactive
            // scripts appear too. Each script becomes an id and name pair for a dropdown.
            var appealScripts = await _context.AppealScripts.FilterByTenant(_tenantProvider).ToListAsync();
            if (appealScripts == null || !appealScripts.Any())
            {
                return ApiResult.ResponseNotFound("No Appeal Steps Found!");
            }
            return ApiResult.ResponseSuccess(appealScripts.Select(x => new EmbeddedValueDto { Id = x.Id, Value = x.ScriptName }).ToList());

        }
    }
}
