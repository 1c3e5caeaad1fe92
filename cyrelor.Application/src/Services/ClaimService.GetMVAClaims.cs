/*
 * Returns one page of the claims that the current user created in the current tenant, with each
 * claim's assignments and their users loaded. It wraps the page in an API result. The query is
 * scoped, paged, copied claim by claim into MVAClaims rows, and then set into a response that
 * keeps the page's paging data. An empty page gives NotFound, and any exception becomes a server
 * error.
 */
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace cyrelor.Application.Services;


public partial class ClaimService : IClaimService, IAppService
{
    public async Task<ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>> GetMVAClaims(MVAStatusEnum status)
    {
        try
        {
            // A fresh request carries no paging or filter values from the caller, so the defaults
            // of SearchPageRequest decide which page is read.
            var searchpage = new SearchPageRequest<MVAClaimsSearchOptions>().MapToSearchPage<Claim, MVAClaimsSearchOptions>();
            var currentUser = _currentUser.GetCurrentUser();
            var userId = currentUser.Id;
            // Matching CreatedBy to the caller and then FilterByTenant limits rows to the caller's
            // own claims in the current tenant. Include and ThenInclude load assignments and
            // assigned users, so AssignedMember can be read in memory later.
            var baseQuery = _context.Claims.Where(c=>  c.CreatedBy == userId)
                .Include(c => c.ClaimAssignments)
                .ThenInclude(p => p.AssignedUser)
                .AsQueryable().FilterByTenant(_tenantProvider);
            // The database query runs here, and ToSearchPageAsync applies the paging described by
            // searchpage.
            var data = await baseQuery.ApplyDynamicFilter(status ==  MVAStatusEnum.Assigned ? q => q : status ==  MVAStatusEnum.Pending ? q => q : status ==  MVAStatusEnum.Resolved ? q => q : status ==  MVAStatusEnum.Rejected ? q => q : status ==  MVAStatusEnum.Completed ? q => q : q => q).ToSearchPageAsync(searchpage);
            // Both a null result and an empty page end as NotFound, so an empty success is never
            // returned.
            if(data == null || !data.Data.Any())
            {
                return ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>.ResponseNotFound("No Claims Found!");
            }
            var claims = data.Data.ToList();
            if(!claims.Any())
            {
                return ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>.ResponseNotFound("No Claims Found!");
            }
            var mvaClaims = new List<MVAClaims>();
            foreach (var claim in claims)
            {
                // AssignedMember takes the first assignment that is "pending" in any letter case,
                // is not deleted and has the claim's AppModuleId. With no such assignment or no
                // user, it is an empty string.
                mvaClaims.Add(new MVAClaims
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
                        .Where(x => x.Status.ToLower() == "pending" && !x.IsDeleted
                        && x.AppModuleId == claim.AppModuleId)
                        .FirstOrDefault()?.AssignedUser?.FullName ?? string.Empty,
                    Status = claim.Status,
                    StatusCode = claim.StatusCode,
                    CreatedBy = claim.CreatedBy,
                    UpdatedBy = claim.UpdatedBy,
                    CreatedAt = claim.CreatedAt,
                    UpdatedAt = claim.UpdatedAt
                });
            }

            // Only the claim list is filled here, and the four counters are set to zero.
            var result = new MVAClaimsResponse
            {
                Claims = mvaClaims.ToList(),
                AssignedClaims = 0,
                PendingClaims = 0,
                ResolvedClaims = 0,
                TotalClaims = 0
            };

            // The paging data from the query result is kept, and its Data is replaced with the
            // built response.
            var searchResponse = data.MapToSearchPageResponse();
            searchResponse.Data = result;
            return ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>.ResponseSuccess(searchResponse);
        }
        catch (Exception ex)
        {
            // The inner exception's message is used when one exists, and otherwise the outer
            // message.
            return ApiResult<SearchPageResponse<MVAClaimsSearchOptions>>.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
}
