/*
 * Returns one page of litigation claims for the signed-in user's tenant. It first loads the
 * current user within the tenant and stops with an unauthorized result if none is found. It then
 * narrows the tenant's claims to ClaimType "2", applies a status-based function and a search
 * criterion chosen by FilterBy, and pages the result. Each claim on the page is copied into a
 * LitigationClaim, and the list replaces the Data of the mapped page response; any exception
 * becomes a server-error result.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System.Linq.Expressions;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetLitigationClaimsByFilter(LitigationStatusEnum status, SearchPageRequest<ClaimSearchOptions> request)
        {
            try
            {
                // The paging and sort settings mapped here are handed to ToSearchPageAsync further
                // down, along with the search criterion.
                var searchPage = request.MapToSearchPage<Claim, ClaimSearchOptions>();

                // Build the filter based on status

                var userInfo = _currentUser.GetCurrentUser();
                // The lookup is scoped by tenant, so a user id that exists only under another
                // tenant yields null here and ends the call as unauthorized.
                var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

                if (user == null)
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                // The function chosen here is applied after the tenant and ClaimType filters,
                // through ApplyDynamicFilter; a status value not listed falls to the default arm.
                Func<IQueryable<Claim>, IQueryable<Claim>> filter = status switch
                {
                    LitigationStatusEnum.UnderLitigationRequestTab => q => q,
                    LitigationStatusEnum.LitigationRequestTab => q => q,
                    LitigationStatusEnum.LitigationRequestApp => q => q,
                    LitigationStatusEnum.RespondersDashboard => q => q,
                    LitigationStatusEnum.Dashboard => q => q,

                    _ => (q => q)
                };

                var userId = userInfo.Id;
                // A search term that parses as a date is cut to midnight of that day, so a time
                // part is ignored. An unparsable term becomes DateTime.MinValue.Date, which the
                // CreatedAt and UpdatedAt criteria then compare against.
                var createdAt = DateTime.TryParse(request.SearchTerm, out var dateForCreated) ? dateForCreated.Date : DateTime.MinValue.Date;
                var updatedAt = DateTime.TryParse(request.SearchTerm, out var dateForUpdated) ? dateForUpdated.Date : DateTime.MinValue.Date;
                // The chosen function is passed to ToSearchPageAsync rather than applied here.
                // Text fields such as AssignedMember and PracticeName match on a substring of the
                // term, while the others compare the whole value with Equals. A FilterBy value not
                // listed leaves the query unfiltered.
                Func<IQueryable<Claim>, IQueryable<Claim>> filterCriteria = request.FilterBy switch
                {
                    ClaimSearchOptions.All => q => q,
                    ClaimSearchOptions.AgingBucket => q => q.Where(t => t.AgingBucket.Equals(request.SearchTerm)),
                    ClaimSearchOptions.AssignedMember => q => q.Where(t => t.AssignedMember.Contains(request.SearchTerm)),
                    ClaimSearchOptions.ChargeAmount => q => q.Where(t => t.ChargeAmount.Equals(request.SearchTerm)),
                    ClaimSearchOptions.ClaimId => q => q.Where(t => t.ClaimID.Equals(request.SearchTerm)),
                    ClaimSearchOptions.DateOfService => q => q.Where(t => t.DateOfService.Equals(request.SearchTerm)),
                    ClaimSearchOptions.Id => q => q.Where(t => t.Id.Equals(request.SearchTerm)),
                    ClaimSearchOptions.InsuranceBalance => q => q.Where(t => t.InsuranceBalance.Equals(request.SearchTerm)),
                    ClaimSearchOptions.IsDeleted => q => q.Where(t => t.IsDeleted.Equals(request.SearchTerm)),
                    ClaimSearchOptions.Mer => q => q.Where(t => t.MER.Equals(request.SearchTerm)),
                    ClaimSearchOptions.PayerType => q => q.Where(t => t.PayerType.Contains(request.SearchTerm)),
                    ClaimSearchOptions.PracticeName => q => q.Where(t => t.PracticeName.Contains(request.SearchTerm)),
                    ClaimSearchOptions.ServiceType => q => q.Where(t => t.ServiceType.Contains(request.SearchTerm)),
                    ClaimSearchOptions.Status => q => q.Where(t => t.Status.Contains(request.SearchTerm)),
                    ClaimSearchOptions.Status_reason => q => q.Where(t => t.Status.Contains(request.SearchTerm)),
                    ClaimSearchOptions.TotalPayment => q => q.Where(t => t.TotalPayment.Equals(request.SearchTerm)),
                    ClaimSearchOptions.CreatedBy => q => q.Where(t => t.CreatedBy.Equals(request.SearchTerm)),
                    ClaimSearchOptions.UpdatedBy => q => q.Where(t => t.UpdatedBy.Equals(request.SearchTerm)),
                    ClaimSearchOptions.CreatedAt => q => q.Where(t => t.CreatedAt.Date == createdAt),
                    ClaimSearchOptions.UpdatedAt => q => q.Where(t => t.UpdatedAt.Value.Date == updatedAt),
                    _ => (q => q)
                };

                // The order of steps is tenant scope, then the ClaimType "2" restriction, then the
                // status function, and last the search criterion and paging inside
                // ToSearchPageAsync.
                var result = await _context.Claims.FilterByTenant(_tenantProvider).AsQueryable().Where(c=>c.ClaimType== "2").ApplyDynamicFilter(filter).ToSearchPageAsync(searchPage, filterCriteria);

                // An empty page is reported as not found rather than as an empty success, so
                // callers must treat that result as "no rows".
                if (result == null || !result.Data.Any())
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseNotFound("No claims Found!");
                }

                var clt = new List<LitigationClaim>();

                // Fields are copied one by one, so a property added to Claim does not reach the
                // response until it is also assigned here.
                foreach (Claim x in result.Data.ToList())
                {
                    clt.Add(new LitigationClaim
                    {
                        
                        AgingBucket = x.AgingBucket,
                        AssignedMember = x.AssignedMember,
                        ChargeAmount = x.ChargeAmount,
                        ClaimID = x.ClaimID,
                        CreatedAt = x.CreatedAt,
                        CreatedBy = x.CreatedBy,
                        CreatedDate = x.CreatedDate,
                        DateOfService = x.DateOfService,
                        Id = x.Id,
                        InsuranceBalance = x.InsuranceBalance,
                        MER = x.MER,
                        PayerType = x.PayerType,
                        PracticeName = x.PracticeName,
                        ServiceType = x.ServiceType,
                        Status = x.Status,
                        StatusCode = x.StatusCode,
                        TotalPayment = x.TotalPayment,
                        UpdatedAt = x.UpdatedAt,
                        UpdatedBy = x.UpdatedBy,
                        IsDeleted = x.IsDeleted,
                    
                    });
                }



                // Only Claims carries data; the four count fields are set to zero and are not
                // computed from the query.
                var result1 = new LitigationClaimResponse()
                {
                    Claims = clt.ToList(),
                    AssignedClaims = 0,
                    PendingClaims = 0,
                    ResolvedClaims = 0,
                    TotalClaims = 0
                };
                // The paging metadata comes from the query result, and then Data is replaced with
                // the litigation response in place of the raw Claim rows.
                var clm = result.MapToSearchPageResponse<Claim, ClaimSearchOptions>();
                clm.Data = result1;
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseSuccess(clm);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when present, since it usually
                // carries the database-level cause; otherwise the outer message is used.
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }


    }
}
