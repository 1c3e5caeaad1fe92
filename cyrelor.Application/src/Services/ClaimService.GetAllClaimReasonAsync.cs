/*
 * Returns one page of claim configuration reasons for a module, shaped as response objects, after
 * checking that the caller resolves to a user in the current tenant. The request's filter choice
 * picks one search clause and the user's visibility level for "Reason" picks a scope clause. Both
 * are applied to a query already limited to the module and tenant, then optional ordering and
 * paging run. Any exception becomes a server-error result carrying the inner exception's message
 * when there is one.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services;

public partial class ClaimService : IClaimService, IAppService
{
    /// <summary>
    /// moduleId limits both the visibility lookup and the rows queried; orderByDesc only matters
    /// when orderBy is one of the three handled values.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<ClaimsReasonsSearchOptions>>> GetAllClaimReasonAsync(
    SearchPageRequest<ClaimsReasonsSearchOptions> request, Guid moduleId, GetReasonOrderBy orderBy, bool orderByDesc)
    {
        try
        {
            var currentUser = _currentUser.GetCurrentUser();
            var user = await _context.Users
            .Where(query => query.Id == currentUser.Id)
            .FilterByTenant(_tenantProvider)
            .FirstOrDefaultAsync();

            // A session whose id has no matching user in this tenant is answered as unauthorized,
            // not as not found.
            if (user == null)
            {
                return ApiResult.ResponseUnauthorized(
                        "There is no active user session found. Please log in to continue.");
            }

            var specification = request.MapToSearchPage<ClaimConfigurationReason, ClaimsReasonsSearchOptions>();
            var userId = currentUser.Id;
            DateTime StartDate, EndDate;

            // Only the client date filter needs real bounds; the other filters get the widest
            // range so that StartDate and EndDate are definitely assigned before the lambdas below
            // capture them.
            if (request.FilterBy != ClaimsReasonsSearchOptions.CreateAtClient)
            {
                StartDate = DateTime.MinValue;
                EndDate = DateTime.MaxValue;
            }
            else
            {
                (StartDate, EndDate) = IAppService.ParseDateRange(request.SearchTerm);
            }


            // Name and CreateAt do substring matches, the second on the formatted creation text
            // rather than the date itself; any other FilterBy leaves the query unchanged.
            Func<IQueryable<ClaimConfigurationReason>, IQueryable<ClaimConfigurationReason>> searchOption =
           request.FilterBy switch
           {
               ClaimsReasonsSearchOptions.Name => q =>
               q.Where(u => u.Name.Contains(request.SearchTerm!)),

               ClaimsReasonsSearchOptions.CreateAt => q =>
               q.Where(u => u.CreatedAtFormatted.Contains(request.SearchTerm!)),

               ClaimsReasonsSearchOptions.CreateAtClient => q => q.Where(u => u.CreatedAt >= StartDate && u.CreatedAt <= EndDate),

               _ => q => q
           };

            // The level is resolved per user, per the "Reason" key and per module, so the same
            // user can see different scopes in different modules.
            var visibility = await _visibilityLevelService.GetVisibilityAsync(userId, "Reason", moduleId);

            // An unknown visibility level falls through to a filter that shows no records.
            Func<IQueryable<ClaimConfigurationReason>, IQueryable<ClaimConfigurationReason>> filterFunc = visibility switch
            {
                PermissionVisibilityLevel.AllRecords => q => q,
                PermissionVisibilityLevel.OnlyMyData => q => q.Where(p => p.CreatedById == userId),
                _ => q => q.Where(p => false)
            };

            var query = _context.ClaimConfigurationReasons
            .Where(cf => cf.AppModuleId == moduleId)
            .FilterByTenant(_tenantProvider)
            .ApplyDynamicFilter(searchOption)
            .AsQueryable();

            // Both this and the search clause only add Where conditions, so their order does not
            // change which rows remain.
            query = filterFunc(query);

            // For CreateBy, rows with no creator or username sort by null instead of reading a
            // missing navigation. An unhandled orderBy keeps the query unsorted, so page order is
            // then left to the paging call.
            query = orderBy switch
            {
                GetReasonOrderBy.Name =>
                orderByDesc ?
                query.OrderByDescending(u => u.Name) :
                query.OrderBy(u => u.Name),
                GetReasonOrderBy.CreateAt =>
                orderByDesc ?
                query.OrderByDescending(u => u.CreatedAt) :
                query.OrderBy(u => u.CreatedAt),
                GetReasonOrderBy.CreateBy =>
                !orderByDesc ?
                query.OrderBy(u => u.CreatedBy != null && u.CreatedBy.Username != null ? u.CreatedBy.Username.UniqueName : null) :
                query.OrderByDescending(u => u.CreatedBy != null && u.CreatedBy.Username != null ? u.CreatedBy.Username.UniqueName : null),
                _ => query
            };

            var result = await query.ToSearchPageAsync(specification);

            // A page with no rows is reported as not found rather than as a success with an empty
            // list.
            if (result is null || !result.Data.Any())
            {
                return ApiResult.ResponseNotFound("No Reasons Found!");
            }

            var Reasons = result.Data.ToList();

            if (!Reasons.Any())
            {
                return ApiResult.ResponseNotFound("No Reasons Found!");
            }

            var response = new List<ClaimsReasonResponse>();

            foreach (var item in Reasons)
            {
                // CreatedByName falls back to an empty string only when CreatedBy is null; Status
                // takes its value from isActive.
                response.Add(new ClaimsReasonResponse
                {
                    Id = item.Id,
                    Reason = item.Name,
                    CreatedById = item.CreatedById,
                    CreatedByName = item.CreatedBy != null ? item.CreatedBy.Username.UniqueName : string.Empty,
                    Status = item.isActive,
                    UpdateBy = item.UpdateById,
                    CreatedAt = item.CreatedAt,
                    UpdatedAt = item.UpdatedAt,
                    CreatedAtFormatted = item.CreatedAtFormatted,
                    CreatedAtDateOnlyFormatted = item.CreatedAtDateOnlyFormatted,
                    CreatedAtTimeOnlyFormatted = item.CreatedAtTimeOnlyFormatted,
                    UpdatedAtFormatted = item.UpdatedAtFormatted,
                    UpdatedAtDateOnlyFormatted = item.UpdatedAtDateOnlyFormatted,
                    UpdatedAtTimeOnlyFormatted = item.UpdatedAtTimeOnlyFormatted
                });
            }

            // Paging metadata is taken from result, then Data is replaced by the mapped response
            // list.
            var data = result.MapToSearchPageResponse();
            data.Data = response;

            return ApiResult<ApiResult>.ResponseSuccess(data);
        }
        catch (Exception ex)
        {
            // The inner message is preferred because it usually holds the underlying database
            // error.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
}
