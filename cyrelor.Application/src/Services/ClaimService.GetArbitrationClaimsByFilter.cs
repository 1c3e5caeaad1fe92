/*
 * Returns one page of claims whose ClaimType is "3" after trimming and lower-casing, scoped to the
 * current tenant and narrowed by one field chosen in the request. The request's SearchTerm is
 * parsed once into a date, decimal or Guid, depending on FilterBy. A matching query filter is then
 * chosen and handed, with the paging filter, to ToSearchPageAsync. Each returned claim is copied
 * into an ArbitrationClaims item, and the item's AssignedMember is worked out from the claim's
 * loaded assignments. The list is wrapped in an ArbitrationClaimsResponse inside the page
 * response. An empty page gives a not-found result, and any exception gives a server-error result.
 */
using MediatR;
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

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// The status argument only picks statusFilter, while request.FilterBy and
        /// request.SearchTerm decide the field filter, so both shape the query sent to the
        /// database.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ArbitrationClaimsSearchOptions>>> GetArbitrationClaimsByFilter(ArbitrationStatusEnum status, SearchPageRequest<ArbitrationClaimsSearchOptions> request)
        {
            // The try covers the query, the mapping and the response building, so a failure at any
            // step reaches the catch and comes back as a result rather than an exception.
            try
            {
                // The paging filter built here goes to ToSearchPageAsync together with
                // classificationFilter.
                var filter = request.MapToSearchPage<Claim, ArbitrationClaimsSearchOptions>();
                _ = _currentUser.GetCurrentUser().Id;
                Func<IQueryable<Claim>, IQueryable<Claim>> statusFilter = status switch
                {
                    ArbitrationStatusEnum.All =>
                       (IQueryable<Claim> q) => q,
                    ArbitrationStatusEnum.Assigned =>
                        (IQueryable<Claim> q) => q,
                    ArbitrationStatusEnum.Disputed =>
                        (IQueryable<Claim> q) => q,

                    ArbitrationStatusEnum.Pending =>
                        (IQueryable<Claim> q) => q,

                    ArbitrationStatusEnum.Resolved =>
                        (IQueryable<Claim> q) => q,

                    _ =>
                       (IQueryable<Claim> q) => q,
                };

                // Only the four date options parse the term; any other option or an unparsable
                // term gives DateTime.MinValue. Taking .Date drops the time, so a term with a time
                // of day still matches every claim on that day, because each date branch also
                // compares only c.Date.
                var dateSearchTerm = (request.FilterBy is ArbitrationClaimsSearchOptions.DateOfService or ArbitrationClaimsSearchOptions.CreatedDate or ArbitrationClaimsSearchOptions.CreatedAt or ArbitrationClaimsSearchOptions.UpdatedAt) ?
                    DateTime.TryParse(request.SearchTerm, out DateTime parsedDate) ? parsedDate.Date : DateTime.MinValue : DateTime.MinValue;
                // Only the five numeric options parse the term. For example "150.25" becomes
                // 150.25m and matches a claim whose converted value is exactly 150.25, while an
                // unparsable term becomes 0 and is compared as 0.
                decimal decimalSearchTerm = (request.FilterBy is ArbitrationClaimsSearchOptions.AgingBucket or ArbitrationClaimsSearchOptions.ChargeAmount or ArbitrationClaimsSearchOptions.MER or ArbitrationClaimsSearchOptions.InsuranceBalance or ArbitrationClaimsSearchOptions.TotalPayment) ?
                    decimal.TryParse(request.SearchTerm, out var dSearch) ? dSearch : 0 : 0;

                // A term that does not parse as a Guid is left as Guid.Empty, and the two Guid
                // branches test for that first, so such a term matches no claims instead of
                // matching on that value.
                Guid guidSearchTerm = request.FilterBy is ArbitrationClaimsSearchOptions.AppModuleId or ArbitrationClaimsSearchOptions.AssignedUser ?
                    Guid.TryParse(request.SearchTerm, out var result) ? result : Guid.Empty : Guid.Empty;

                // Text options keep claims whose column contains the term as a substring, numeric
                // options need exact equality after Convert.ToDecimal, and date options compare
                // only the date part. Any option not listed returns the query unchanged, so the
                // search term is then ignored.
                Func<IQueryable<Claim>, IQueryable<Claim>> classificationFilter = request.FilterBy switch
                {
                    ArbitrationClaimsSearchOptions.PracticeName =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => c.PracticeName.Contains(request.SearchTerm)),

                    ArbitrationClaimsSearchOptions.DateOfService =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => dateSearchTerm == c.DateOfService.Value.Date),

                    ArbitrationClaimsSearchOptions.CreatedDate =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => dateSearchTerm == c.CreatedDate.Value.Date),

                    ArbitrationClaimsSearchOptions.AgingBucket =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => Convert.ToDecimal(c.AgingBucket) == decimalSearchTerm),

                    ArbitrationClaimsSearchOptions.ChargeAmount =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => Convert.ToDecimal(c.ChargeAmount) == decimalSearchTerm),

                    ArbitrationClaimsSearchOptions.MER =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => Convert.ToDecimal(c.MER) == decimalSearchTerm),

                    ArbitrationClaimsSearchOptions.TotalPayment =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => Convert.ToDecimal(c.TotalPayment) == decimalSearchTerm),

                    ArbitrationClaimsSearchOptions.InsuranceBalance =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => Convert.ToDecimal(c.InsuranceBalance) == decimalSearchTerm),

                    ArbitrationClaimsSearchOptions.PayerType =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => c.PayerType.Contains(request.SearchTerm)),

                    ArbitrationClaimsSearchOptions.ServiceType =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => c.ServiceType.Contains(request.SearchTerm)),

                    ArbitrationClaimsSearchOptions.AssignedMember =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => c.AssignedMember.Contains(request.SearchTerm)),

                    ArbitrationClaimsSearchOptions.Status =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => c.Status.Contains(request.SearchTerm)),

                    ArbitrationClaimsSearchOptions.StatusCode =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => c.StatusCode.Contains(request.SearchTerm)),

                    ArbitrationClaimsSearchOptions.AssignedUser =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => guidSearchTerm != Guid.Empty && c.ClaimAssignments.Any(c => c.AssignedUserId == guidSearchTerm)),

                    ArbitrationClaimsSearchOptions.AppModuleId =>
                    (IQueryable<Claim> q) =>
                       q.Where(c => guidSearchTerm != Guid.Empty && c.AppModuleId == guidSearchTerm),

                    ArbitrationClaimsSearchOptions.CreatedAt =>
                    (IQueryable<Claim> q) =>
                      q.Where(c => dateSearchTerm == c.CreatedDate.Value.Date),

                    ArbitrationClaimsSearchOptions.UpdatedAt =>
                    (IQueryable<Claim> q) =>
                      q.Where(c => dateSearchTerm == c.UpdatedAt.Value.Date),

                    _ =>
                        (IQueryable<Claim> q) => q
                };

                // Assignments and their users are loaded eagerly because the mapping below reads
                // AssignedUser.FullName from them. The tenant filter and the ClaimType test run
                // before the status filter, and ToSearchPageAsync applies paging together with the
                // field filter.
                var claims = await _context.Claims
                    .Include(x => x.ClaimAssignments)
                    .ThenInclude(p => p.AssignedUser)
                    .FilterByTenant(_tenantProvider)
                    .AsQueryable().Where(c => c.ClaimType.ToLower().Trim() == "3")
                    .ApplyDynamicFilter(statusFilter)
                    .ToSearchPageAsync(filter, classificationFilter);

                // A null page or a page with no rows is reported as not found rather than as an
                // empty success.
                if (claims == null || !claims.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Claims Found!");
                }

                // The page rows are put into a list once so the loop below works on that list.
                var data = claims.Data.ToList();
                if (!data.Any())
                {
                    return ApiResult.ResponseNotFound("No Claims Found!");
                }
                var count = data.Count();
                List<ArbitrationClaims> allClaims= new List<ArbitrationClaims>();
               
                foreach (var claim in data)
                {
                    // Each claim's fields are copied one to one, except AssignedMember.
                    allClaims.Add(new ArbitrationClaims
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
                       AssignedMember = claim.ClaimAssignments?.Where(x => (x.Status.ToLower() == "pending"
                        && !x.IsDeleted && x.AppModuleId == claim.AppModuleId)).FirstOrDefault()?.AssignedUser?.FullName?? string.Empty,
                        Status = claim.Status,
                        StatusCode = claim.StatusCode,
                        CreatedBy = claim.CreatedBy,
                        UpdatedBy = claim.UpdatedBy,
                        CreatedAt = claim.CreatedAt,
                        UpdatedAt = claim.UpdatedAt
                    });
                }

                // The mapped list goes into Claims, and this object becomes the page's Data.
                var claimdata = new ArbitrationClaimsResponse
                {
                    Claims = allClaims.ToList(),
                    AssignedClaims = 0,
                    PendingClaims = 0,
                    ResolvedClaims = 0,
                    TotalClaims = 0,
                };

                // Paging metadata is taken from the claims page, and its Data is then replaced
                // with the response object built above.
                var searchResponse = claims.MapToSearchPageResponse<Claim, ArbitrationClaimsSearchOptions>();
                searchResponse.Data = claimdata;
                return ApiResult.ResponseSuccess(searchResponse);
            }
            catch (Exception ex)
            {
                // The inner exception's message is returned when there is one, otherwise the outer
                // exception's message.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
