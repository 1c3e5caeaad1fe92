/*
 * Returns one page of the current tenant's claims as WCClaims rows inside a search-page response.
 * The claims query is filtered by tenant and by status, then paged. Each claim is then copied
 * field by field, with AssignedMember taken from the claim's pending assignment. The injected
 * _context, _currentUser and _tenantProvider supply the data, the user and the tenant. Results
 * come back as ApiResult values: not-found, success or server error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services;

public partial class ClaimService : IClaimService, IAppService
{
    public async Task<ApiResult<SearchPageResponse<WCClaimsSearchOptions>>> GetWCClaims(WCStatusEnum status)
    {
        try
        {
            // The method takes no paging input, so a new request with its default paging and
            // options drives the page that is returned.
            var request = new SearchPageRequest<WCClaimsSearchOptions>();
            var pageResource = request.MapToSearchPage<Claim, WCClaimsSearchOptions>();
            var currentUserId = _currentUser.GetCurrentUser().Id;

            // Apply status filter generically
            Func<IQueryable<Claim>, IQueryable<Claim>> filterByStatus = status switch
            {
                WCStatusEnum.PENDING => q => q,
                WCStatusEnum.ASSIGNED => q => q,
                WCStatusEnum.RESOLVED => q => q,
                WCStatusEnum.SEARCH => q => q,
                WCStatusEnum.ALL => q => q,
                _ => q => q
            };

            // Apply all filters (static + dynamic) and fetch results
            var query = _context.Claims
        .Include(x => x.ClaimAssignments)
        .ThenInclude(p => p.AssignedUser)
        .FilterByTenant(_tenantProvider)
        .AsQueryable();

            // The assignments and their users are loaded eagerly so the loop below can read
            // AssignedUser.FullName from memory. The query gets the status filter and is then
            // paged by pageResource.
            var result = await query.ApplyDynamicFilter(filterByStatus).ToSearchPageAsync(pageResource);
            // A null result and an empty page both give the same not-found response.
            if (result == null || !result.Data.Any())
                return ApiResult.ResponseNotFound("No Claims Found!");


            var claims = result.Data.ToList();
            if (!claims.Any())
                return ApiResult.ResponseNotFound("No Claims Found!");

            var countRecord = claims.Count();

            var claimsList = new List<WCClaims>();

            // AssignedMember takes the first assignment whose status lowercases to "pending", that
            // is not deleted, and whose AppModuleId matches the claim's. For example, with
            // assignments [Resolved, deleted Pending, Pending], the third one is used. If none
            // match or it has no user, the value is empty.
            foreach (var claim in claims)
                claimsList.Add(new WCClaims
                {
                    Id = claim.Id,
                    ClaimID = claim.ClaimID,
                    PracticeName = claim.PracticeName,
                    DateOfService = claim.DateOfService,
                    CreatedDate = claim.CreatedDate,
                    AgingBucket = claim.AgingBucket,
                    ChargeAmount = claim.ChargeAmount,
                    MER = claim.MER,
                    TotalPayment = claim.TotalPayment,
                    InsuranceBalance = claim.InsuranceBalance,
                    PayerType = claim.PayerType,
                    ServiceType = claim.ServiceType,
                    AssignedMember = claim.ClaimAssignments
                .Where(x => x.Status.ToLower() == "pending" && !x.IsDeleted && x.AppModuleId == claim.AppModuleId)
                .FirstOrDefault()?.AssignedUser?.FullName ?? string.Empty,
                    Status = claim.Status,
                    StatusCode = claim.StatusCode,
                    CreatedBy = claim.CreatedBy,
                    UpdatedBy = claim.UpdatedBy,
                    CreatedAt = claim.CreatedAt,
                    UpdatedAt = claim.UpdatedAt
                });

            var response = new WCClaimsResponse
            {
                Claims = claimsList.ToList(),
                AssignedClaims = 0,
                PendingClaims = 0,
                ResolvedClaims = 0,
                TotalClaims = 0
            };
            // The mapped response keeps the paging metadata from result, and its Data is replaced
            // with the WCClaimsResponse wrapper instead of the raw claims.
            var wcClaims = result.MapToSearchPageResponse<Claim, WCClaimsSearchOptions>();
            wcClaims.Data = response;
            return ApiResult.ResponseSuccess(wcClaims);
        }
        catch (Exception e)
        {
            // The inner exception's message is preferred when present, one level deep. Otherwise
            // the outer message is used.
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }
}
