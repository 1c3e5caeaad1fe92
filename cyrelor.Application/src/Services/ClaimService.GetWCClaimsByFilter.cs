/*
 * Returns one page of a tenant's workers' compensation claims (claim type "5") and narrows it by a
 * single search field chosen in the request. The method turns the raw search term into a date,
 * decimal or Guid as the chosen field needs, and picks a matching query transform. It loads claims
 * with their assignments and assigned users, pages them, and maps each entity to a WCClaims row
 * with the name of its pending assignee. The rows go into a WCClaimsResponse inside a search-page
 * response, and failures come back as not-found or server-error results rather than exceptions.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using OpenAI_API;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses;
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

/// <summary>
/// Represents a service for managing claims in a financial application.
/// </summary>
public partial class ClaimService : IClaimService, IAppService
{
    /// <summary>
    /// Retrieves WC claims filtered by the specified status and search criteria.
    /// </summary>
    /// <param name="status">The status of the WC claims to filter by.</param>
    /// <param name="request">The search request containing filters, sorting, and pagination parameters.</param>
    /// <returns>
    /// Returns a response with a filtered list of WC claims that match the provided criteria.
    /// </returns>
    public async Task<ApiResult<SearchPageResponse<WCClaimsSearchOptions>>> GetWCClaimsByFilter(WCStatusEnum status, SearchPageRequest<WCClaimsSearchOptions> request)
    {
        // Any exception from mapping, parsing or the database query is caught below and returned
        // as a server-error result, so callers always get an ApiResult.
        try
        {
            // Converts the incoming request into the paging and sorting form that
            // ToSearchPageAsync consumes further down.
            var searchPage = request.MapToSearchPage<Claim, WCClaimsSearchOptions>();
            _ = _currentUser.GetCurrentUser().Id;

            // The status picks a query transform that ApplyDynamicFilter applies before paging; as
            // written, every arm, including the default, passes the query through unchanged.
            Func<IQueryable<Claim>, IQueryable<Claim>> baseFilter = status switch
            {
                WCStatusEnum.AllWcClaims => (IQueryable<Claim> q) => q,
                WCStatusEnum.Aging => (IQueryable<Claim> q) => q,
                WCStatusEnum.Assigned => (IQueryable<Claim> q) => q,
                WCStatusEnum.Unassigned => (IQueryable<Claim> q) => q,
                WCStatusEnum.HasOpenT => (IQueryable<Claim> q) => q,
                _ => (IQueryable<Claim> q) => q
            };

            // Parse search terms based on filter type
            var dateSearchTerm = (request.FilterBy == WCClaimsSearchOptions.DateOfService ||
                                      request.FilterBy == WCClaimsSearchOptions.CreatedDate ||
                                      request.FilterBy == WCClaimsSearchOptions.UploadDate ||
                                      request.FilterBy == WCClaimsSearchOptions.ClaimCompletedDate) ?
               (DateTime.TryParse(request.SearchTerm, out var datetime) ? datetime : default(DateTime)).Date : default(DateTime).Date;

            // Parsed only for the five money fields; any other field, or a term that does not
            // parse, yields 0, so "12.50" gives 12.50 and "abc" gives 0 before reaching the amount
            // filters.
            decimal decimalSearchTerm = (request.FilterBy == WCClaimsSearchOptions.ChargeAmount ||
                                         request.FilterBy == WCClaimsSearchOptions.MER ||
                                         request.FilterBy == WCClaimsSearchOptions.TotalNotePayment ||
                                         request.FilterBy == WCClaimsSearchOptions.TotalClaimPayment ||
                                         request.FilterBy == WCClaimsSearchOptions.CombinedBalance) ?

                (decimal.TryParse(request.SearchTerm, out var decimalTerm) ? decimalTerm : decimal.Zero) : decimal.Zero;

            // Parsed only when searching by ClaimID or PracticeId; otherwise, or when the text is
            // not a valid Guid, Guid.Empty is passed on.
            var guidSearchTerm = (request.FilterBy == WCClaimsSearchOptions.ClaimID ||
                                 request.FilterBy == WCClaimsSearchOptions.PracticeId) ?
                                 (Guid.TryParse(request.SearchTerm, out var guid) ? guid : Guid.Empty) : Guid.Empty;

            // Apply filter based on selected option
            Func<IQueryable<Claim>, IQueryable<Claim>> filter = request.FilterBy switch
            {
                WCClaimsSearchOptions.PracticeName => (IQueryable<Claim> q) => q.Where(c => c.PracticeName.Contains(request.SearchTerm)),
                WCClaimsSearchOptions.DateOfService => (IQueryable<Claim> q) => q.FilterBydateOfService(dateSearchTerm),
                WCClaimsSearchOptions.CreatedDate => (IQueryable<Claim> q) => q.FilterByCreatedDate(dateSearchTerm),
                WCClaimsSearchOptions.ChargeAmount => (IQueryable<Claim> q) => q.FilterByChargeAmount(decimalSearchTerm),
                WCClaimsSearchOptions.MER => (IQueryable<Claim> q) => q.FilterByMER(decimalSearchTerm),
                WCClaimsSearchOptions.TotalNotePayment => (IQueryable<Claim> q) => q.FilterByTotalNotePayment(decimalSearchTerm),
                WCClaimsSearchOptions.TotalClaimPayment => (IQueryable<Claim> q) => q.FilterByTotalClaimPayment(decimalSearchTerm),
                WCClaimsSearchOptions.CombinedBalance => (IQueryable<Claim> q) => q.FilterByCombinedBalance(decimalSearchTerm),
                WCClaimsSearchOptions.PayerType => (IQueryable<Claim> q) => q.Where(c => c.PayerType.Contains(request.SearchTerm)),
                WCClaimsSearchOptions.ServiceType => (IQueryable<Claim> q) => q.Where(c => c.ServiceType.Contains(request.SearchTerm)),
                WCClaimsSearchOptions.AssignedMember => (IQueryable<Claim> q) => q.Where(c => c.AssignedMember.Contains(request.SearchTerm)),
                WCClaimsSearchOptions.Status => (IQueryable<Claim> q) => q.Where(c => c.Status.Contains(request.SearchTerm)),
                WCClaimsSearchOptions.StatusCode => (IQueryable<Claim> q) => q.Where(c => c.StatusCode.Contains(request.SearchTerm)),
                WCClaimsSearchOptions.ClaimID => (IQueryable<Claim> q) => q.FilterByClaimId(guidSearchTerm),
                WCClaimsSearchOptions.PracticeId => (IQueryable<Claim> q) => q.FilterByPracticeId(guidSearchTerm),
                WCClaimsSearchOptions.UploadDate => (IQueryable<Claim> q) => q.FilterByUploadDate(dateSearchTerm),
                WCClaimsSearchOptions.ClaimCompletedDate => (IQueryable<Claim> q) => q.FilterByClaimCompletedDate(dateSearchTerm),
                _ => (IQueryable<Claim> q) => q
            };
            // Assignments and their users are loaded eagerly because AssignedMember is computed in
            // memory from them after paging. The tenant filter and the claim-type match
            // (lower-cased and trimmed, equal to "5") run before the status transform, and the
            // search filter is handed to the paging call with the page settings.
            var pages = await _context.Claims
                .Include(x => x.ClaimAssignments).ThenInclude(p => p.AssignedUser)
                .AsQueryable()
                .FilterByTenant(_tenantProvider)
                .Where(c => c.ClaimType.ToLower().Trim() == "5") //claimtype 5 wc
                .ApplyDynamicFilter(baseFilter)

                .ToSearchPageAsync(searchPage, filter);

            // A null result or an empty page both fall through to the not-found result at the end
            // of the method.
            if (pages is not null && pages.Data.Any())
            {
               
                    // Materializes the current page only, so the mapping loop touches at most one
                    // page of entities.
                    var claims = pages.Data.ToList();
                    if (!claims.Any())
                    {
                        return ApiResult.ResponseNotFound("No Claims Found!");
                    }

                    // Each paged claim becomes one WCClaims row, in the order the page returned
                    // them.
                    var filterClaims = new List<WCClaims>();
                    foreach (var claim in claims)
                    {
                        // AssignedMember takes the first assignment whose status is "pending" in
                        // any letter case, is not deleted, and belongs to the claim's own
                        // AppModuleId. If no assignment matches, or it has no user, the field is
                        // an empty string rather than null.
                        filterClaims.Add(new WCClaims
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

                            AssignedMember = claim.ClaimAssignments.Where(x =>
                                   x.Status.ToLower() == "pending" && !x.IsDeleted &&
                                   x.AppModuleId == claim.AppModuleId
                                 ).FirstOrDefault()?.AssignedUser?.FullName ?? string.Empty,
                            Status = claim.Status,
                            StatusCode = claim.StatusCode,
                            CreatedBy = claim.CreatedBy,
                            UpdatedBy = claim.UpdatedBy,
                            CreatedAt = claim.CreatedAt,
                            UpdatedAt = claim.UpdatedAt
                        });
                    }


                    // Only Claims is filled from the page; the four count fields are set to 0 here
                    // and are not derived from the query.
                    var wcClaimsResponse = new WCClaimsResponse()
                    {
                        Claims = filterClaims.ToList(),
                        AssignedClaims = 0,
                        PendingClaims = 0,
                        ResolvedClaims = 0,
                        TotalClaims = 0,
                        
                    };

                    // The page response is built from the paged result, and its Data is then
                    // replaced with the wrapper, so the claim rows and counts travel alongside the
                    // page information.
                    var response = pages.MapToSearchPageResponse();
                    response.Data = wcClaimsResponse;



                    // Success carries the whole page response, not just the claim list.
                    return ApiResult<ApiResult>.ResponseSuccess(response);
            }
            // Reached when the query returned nothing, so an empty search answers "No Claims
            // Found!" instead of an empty page.
            return ApiResult.ResponseNotFound("No Claims Found!");
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one, which surfaces the
            // underlying cause of wrapped errors. Otherwise the outer message is returned.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }

}
