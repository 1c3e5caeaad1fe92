/*
 * Returns a page of claim configuration statuses for a module. It uses a cached search page when
 * one exists and loads one otherwise. An ordering query is attached when it is requested or when
 * filters apply to an inactive cached page. For users who are not super admins, the school filter
 * is narrowed to the schools they may see. Users with neither hierarchical nor school visibility
 * get an empty response.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using cyrelor.Application.Interfaces;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        public async Task<ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>>
            GetClaimsStatutes(SearchPageRequest<ClaimsStatusesSearchOptions> request, Guid moduleId, GetClaimStatusOrderBy orderBy = default, bool orderByDesc = false)
        {
            var searchPage = CommonExtensions.GetCacheData<SearchPage<ClaimConfigurationStatus, ClaimsStatusesSearchOptions>>(CacheKey);
            Func<IQueryable<ClaimConfigurationStatus>, IQueryable<ClaimConfigurationStatus>> query = null;

            // A null cache never meets the second condition, so with orderBy None the query stays
            // null unless a cached page exists, is inactive and has a date or status filter.
            if (orderBy != GetClaimStatusOrderBy.None || (searchPage is { IsActive: false } &&
                                                          (request.FromDate != null || request.StatusIds?.Any() == true || request.ToDate != null)))
            {
                query = CommonExtensions.OrderQuery(orderBy, orderByDesc, request);
            }

            var currentUser = await _sharedService.GetCurrentUser();
            if (currentUser.UserType != UserTypeEnums.SuperAdmin)
            {
                var privilege = await _sharedService.GetPrivilegeOfUser();
                if (privilege == PermissionVisibilityLevel.Hierarchical)
                {
                    // A given filter is intersected with the visible schools, and a missing filter
                    // becomes all of them. For example, a filter of [1,2] and visible schools
                    // [2,3] give [2].
                    request.SchoolIdFilter = request.SchoolIdFilter?.Intersect(currentUser.HierarchicalSchoolIds).ToList() ??
                                             currentUser.HierarchicalSchoolIds;
                }
                else if (privilege == PermissionVisibilityLevel.School)
                {
                    request.SchoolIdFilter = request.SchoolIdFilter?.Intersect([currentUser.SchoolId]).ToList() ??
                                             [currentUser.SchoolId];
                }
                else
                {
                    // This returns before any cache load, so users without visibility never fill
                    // the cache.
                    return new ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>(new SearchPageResponse<ClaimsStatusesSearchOptions>());
                }
            }

            // The cache loads only after the school filter is narrowed, so the load sees the
            // restricted request.
            searchPage ??= await LoadClaimStatusInCache(request, moduleId);

            var totalCountQuery = searchPage.GetTotalCount();

            return new ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>(searchPage.GetFormattedData(request, query, totalCountQuery));
        }
    }
}
