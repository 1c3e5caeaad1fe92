/*
 * Returns one page of resolutive steps for a single module, turned into response objects inside an
 * ApiResult. The query is built in stages: module and tenant scoping, then the FilterBy search
 * filter, then the caller's visibility level, then the requested ordering. Paging runs in
 * ToSearchPageAsync, using the page settings taken from the request at the start. An empty page
 * gives a not-found result, and any exception becomes a server-error result.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate.ValueObjects;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using System.Linq.Expressions;

namespace cyrelor.Application.Services;

public partial class ClaimService : IClaimService, IAppService
{
    public async Task<ApiResult<SearchPageResponse<ResolutiveStepSearchOptions>>> GetAllResolutiveSteps(
        SearchPageRequest<ResolutiveStepSearchOptions> request, Guid moduleId, GetResolutiveStepOrderBy orderBy, bool orderByDesc)
    {
        try
        {
            // The page settings are captured here and only used later, when ToSearchPageAsync runs
            // the finished query.
            var page = request.MapToSearchPage<ResolutiveStep, ResolutiveStepSearchOptions>();

            var userInfo = _currentUser.GetCurrentUser();
            var userId = userInfo.Id;

            // Both bounds get a value on every path because the Date lambda below captures them.
            // The MinValue/MaxValue pair only matters in that branch, so for other filters it has
            // no effect.
            DateTime StartDate;
            DateTime EndDate;

            if (request.FilterBy != ResolutiveStepSearchOptions.Date)
            {
                StartDate = DateTime.MinValue;
                EndDate = DateTime.MaxValue;
            }
            else
            {
                (StartDate, EndDate) = IAppService.ParseDateRange(request.SearchTerm);
            }

            // The date filter keeps CreatedAt from StartDate to EndDate, which covers the whole end
            // day; e.g. a range ending 10 March keeps entries up to, but not at, midnight starting
            // 11 March.
            Func<IQueryable<ResolutiveStep>, IQueryable<ResolutiveStep>> dateFilter = request.FilterBy switch
            {
                ResolutiveStepSearchOptions.Step => q => q.Where(r => r.Step.Contains(request.SearchTerm)),
                ResolutiveStepSearchOptions.Date => q => q.Where(r => r.CreatedAt >= StartDate && r.CreatedAt <= EndDate),
                ResolutiveStepSearchOptions.By => q => q,
                _ => q => q
            };

            // The visibility level is looked up per user and module, under the "Resolutive Step"
            // key.
            var permission = await _visibilityLevelService.GetVisibilityAsync(userId, "Resolutive Step", moduleId);
            // Self keeps only steps the current user created. All and any unlisted level leave the
            // query unrestricted.
            Func<IQueryable<ResolutiveStep>, IQueryable<ResolutiveStep>> visibilityFilter = permission switch
            {
                PermissionVisibilityLevel.Self => q => q.Where(r => r.CreatedById == userId),
                PermissionVisibilityLevel.All => q => q,
                _ => q => q
            };

            IQueryable<ResolutiveStep> query = _context.ResolutiveSteps
                .Where(r => r.AppModuleId == moduleId)
                .Include(r => r.CreatedBy)
                .FilterByTenant(_tenantProvider)
                .ApplyDynamicFilter(dateFilter)
                .AsQueryable();

            // The visibility filter is applied after the search filter. Both only add Where
            // clauses, so their order does not change the result.
            query = visibilityFilter(query);

            // The By ordering checks CreatedBy and Username for null, so steps with no creator
            // sort under a null name instead of failing. An unrecognised orderBy leaves the query
            // unordered.
            query = orderBy switch
            {
                GetResolutiveStepOrderBy.Step =>
                    orderByDesc ? query.OrderByDescending(u => u.Step) :
                    query.OrderBy(u => u.Step),
                GetResolutiveStepOrderBy.Date =>
                    orderByDesc ? query.OrderByDescending(u => u.CreatedAt) :
                    query.OrderBy(u => u.CreatedAt),
                GetResolutiveStepOrderBy.By =>
                    orderByDesc ? query.OrderByDescending(u => u.CreatedBy != null && u.CreatedBy.Username != null ? u.CreatedBy.Username.UniqueName : null) :
                    query.OrderBy(u => u.CreatedBy != null && u.CreatedBy.Username != null ? u.CreatedBy.Username.UniqueName : null),
                _ => query
            };

            var source = await query.ToSearchPageAsync(page);

            // A null source or an empty page both return not-found. For example, page 3 of a
            // two-page result reports not-found, not an empty success.
            if (source is null || !source.Data.Any())
            {
                return ApiResult.ResponseNotFound("No Resolutive Step Found!");
            }

            var SourceItem = source.Data.ToList();

            if (!SourceItem.Any())
                return ApiResult.ResponseNotFound("No Resolutive Step Found!");

            var data = new List<ResolutiveStepResponse>();

            foreach (var item in SourceItem)
            {
                // The entity's UpdateById is copied into the response's UpdatedById, and the
                // creator's UniqueName becomes CreatedByName.
                data.Add(new ResolutiveStepResponse
                {
                    Id = item.Id,
                    Step = item.Step
                    ,
                    CreatedById = item?.CreatedById,
                    CreatedByName = item?.CreatedBy?.Username?.UniqueName
                    ,
                    UpdatedById = item?.UpdateById,
                    CreatedAt = item.CreatedAt
                    ,
                    UpdatedAt = item.UpdatedAt,
                    CreatedAtFormatted = item.CreatedAtFormatted,
                    CreatedAtDateOnlyFormatted = item.CreatedAtDateOnlyFormatted,
                    CreatedAtTimeOnlyFormatted = item.CreatedAtTimeOnlyFormatted,
                    UpdatedAtFormatted = item.UpdatedAtFormatted,
                    UpdatedAtDateOnlyFormatted = item.UpdatedAtDateOnlyFormatted,
                    UpdatedAtTimeOnlyFormatted = item.UpdatedAtTimeOnlyFormatted
                });
            }

            // Paging metadata comes from the entity page. Its Data is then swapped for the mapped
            // response list.
            var response = source.MapToSearchPageResponse<ResolutiveStep, ResolutiveStepSearchOptions>();
            response.Data = data;

            return ApiResult.ResponseSuccess(response);

        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one, since it usually
            // carries the underlying database error.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
}
