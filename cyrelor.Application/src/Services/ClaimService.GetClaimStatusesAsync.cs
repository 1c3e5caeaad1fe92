/*
 * Returns one page of claim configuration statuses for a module, wrapped in an ApiResult. The
 * current session must match a user row in the current tenant, or the method answers unauthorized.
 * Statuses are first narrowed by module and tenant. They are then narrowed by a search filter
 * chosen from request.FilterBy and a visibility filter chosen from the user's "Status" visibility
 * level, then sorted by orderBy and paged. The page's entities are copied into
 * ClaimsStatusResponse items, which replace the data of the paged response built from that page,
 * and any exception becomes a server-error result.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// With orderBy defaulting to Name and orderByDesc to false, a call that passes neither
        /// sorts by status name ascending.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimsStatusesSearchOptions>>> GetClaimStatusesAsync(
    SearchPageRequest<ClaimsStatusesSearchOptions> request,
    Guid moduleId,
    GetClaimStatusOrderBy orderBy = GetClaimStatusOrderBy.Name,
    bool orderByDesc = false)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();
                // The user is matched by the session's id with the tenant filter applied, so an id
                // that belongs to another tenant finds nothing and leads to the unauthorized
                // result below.
                var user = await _context.Users
                    .Where(query => query.Id == userInfo.Id)
                    .FilterByTenant(_tenantProvider)
                    .FirstOrDefaultAsync();

                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                var searchPage = request.MapToSearchPage<ClaimConfigurationStatus, ClaimsStatusesSearchOptions>();
                var userId = userInfo.Id;

                // These bounds are captured by the date filter lambdas further down, so both must
                // be assigned on every path before the query is built.
                DateTime StartDate;
                DateTime EndDate;

                // Only Last3Months parses its bounds from SearchTerm. Every other option gets the
                // full DateTime range, which excludes no CreatedAt value.
                if (request.FilterBy != ClaimsStatusesSearchOptions.Last3Months)
                {
                    StartDate = DateTime.MinValue;
                    EndDate = DateTime.MaxValue;
                }
                else
                {
                    (StartDate, EndDate) = IAppService.ParseDateRange(request.SearchTerm);
                }

                // StatusName keeps names containing SearchTerm. Both date options keep CreatedAt
                // within StartDate and EndDate inclusive. UpdatedStatuses and any other option
                // return the query unchanged.
                Func<IQueryable<ClaimConfigurationStatus>, IQueryable<ClaimConfigurationStatus>> searchFilter = request.FilterBy switch
                {
                    ClaimsStatusesSearchOptions.StatusName => q => q.Where(status => status.Name.Contains(request.SearchTerm)),
                    ClaimsStatusesSearchOptions.MostRecentlyCreated => q => q.Where(status => status.CreatedAt >= StartDate && status.CreatedAt <= EndDate),
                    ClaimsStatusesSearchOptions.Last3Months => q => q.Where(status => status.CreatedAt >= StartDate && status.CreatedAt <= EndDate),
                    ClaimsStatusesSearchOptions.UpdatedStatuses => q => q,
                    _ => q => q
                };

                // The visibility level is resolved for this user under the "Status" resource
                // within the given module.
                var visibilityLevel = await _visibilityLevelService.GetVisibilityAsync(userId, "Status", moduleId);

                Func<IQueryable<ClaimConfigurationStatus>, IQueryable<ClaimConfigurationStatus>> visibilityFilter;

                // Personal keeps only statuses the user created; Public and every other level
                // leave the query unrestricted.
                switch (visibilityLevel)
                {
                    case PermissionVisibilityLevel.Personal:
                        visibilityFilter = q => q.Where(x => x.CreatedById == userId);
                        break;
                    case PermissionVisibilityLevel.Public:
                        visibilityFilter = q => q;
                        break;
                    default:
                        visibilityFilter = q => q;
                        break;
                }

                // Module and tenant narrowing are applied first; the composed transform then runs
                // the search filter and feeds its result to the visibility filter.
                var queryable = _context
                    .ClaimsConfigurationStatus
                    .Where(s => s.AppModuleId == moduleId)
                    .FilterByTenant(_tenantProvider)
                    .ApplyDynamicFilter(q => visibilityFilter(searchFilter(q)))
                    .AsQueryable();


                // The sort is chosen before the page is fetched. For example, orderBy Date with
                // orderByDesc true gives OrderByDescending on CreatedAt, newest first. CreatedBy
                // sorts on the creator's username UniqueName, using null when the creator has no
                // username. An unlisted orderBy leaves the query unsorted.
                queryable = orderBy switch
                {
                    GetClaimStatusOrderBy.Name =>
                        orderByDesc ? queryable.OrderByDescending(u => u.Name) : queryable.OrderBy(u => u.Name),

                    GetClaimStatusOrderBy.Date =>
                        orderByDesc ? queryable.OrderByDescending(u => u.CreatedAt) : queryable.OrderBy(u => u.CreatedAt),
                    GetClaimStatusOrderBy.CreatedBy =>
                        orderByDesc ? queryable.OrderByDescending(u => u.CreatedBy.Username != null ? u.CreatedBy.Username.UniqueName : null)
                         : queryable.OrderBy(u => u.CreatedBy.Username != null ? u.CreatedBy.Username.UniqueName : null),
                    GetClaimStatusOrderBy.IsActive =>
                        orderByDesc
                            ? queryable.OrderByDescending(u => u.isActive)
                            : queryable.OrderBy(u => u.isActive),
                    _ => queryable
                };



                // The query runs here, producing the requested page together with its paging data.
                var entities = await queryable.ToSearchPageAsync<ClaimConfigurationStatus, ClaimsStatusesSearchOptions>(searchPage);

                // A null page or a page with no rows returns not-found rather than an empty
                // success.
                if (entities == null || !entities.Data.Any())
                    return ApiResult.ResponseNotFound("No Statuses Found!");

                var statuses = entities.Data.ToList();

                if (!statuses.Any())
                    return ApiResult.ResponseNotFound("No statuses Found!");

                var statusesResponse = new List<ClaimsStatusResponse>();

                // The null-conditional reads give null for a missing creator, username or updater
                // instead of throwing.
                foreach (var status in statuses)
                {
                    statusesResponse.Add(new ClaimsStatusResponse
                    {
                        Id = status.Id,
                        Status = status.Name,
                        CreatedById = status?.CreatedById ?? null,
                        CreatedByName = status?.CreatedBy?.Username?.UniqueName ?? null,
                        IsActive = status.isActive,
                        UpdateBy = status?.UpdateById ?? null,
                        CreatedAt = status.CreatedAt,
                        UpdatedAt = status.UpdatedAt,
                        CreatedAtFormatted = status.CreatedAtFormatted ,
                        CreatedAtTimeOnlyFormatted = status.CreatedAtTimeOnlyFormatted ,
                        CreatedAtDateOnlyFormatted = status.CreatedAtDateOnlyFormatted,
                        UpdatedAtFormatted = status.UpdatedAtFormatted ,
                        UpdatedAtDateOnlyFormatted = status.UpdatedAtDateOnlyFormatted,
                        UpdatedAtTimeOnlyFormatted = status.UpdatedAtTimeOnlyFormatted
                    });
                }


                // Paging metadata comes from the entity page; its Data is then replaced so the
                // result carries ClaimsStatusResponse items.
                var pagedResponse = entities.MapToSearchPageResponse<ClaimConfigurationStatus, ClaimsStatusesSearchOptions>();

                pagedResponse.Data = statusesResponse;

                return ApiResult.ResponseSuccess(pagedResponse);
            }
            catch (Exception ex)
            {
                // The inner exception's message is used when there is one, otherwise the outer
                // message.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }

    }
}
