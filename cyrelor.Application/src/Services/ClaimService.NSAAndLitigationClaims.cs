/*
 * Serves two read-only claim lookups scoped to the current tenant, using the shared `_context`,
 * `_tenantProvider` and `_currentUser` fields. Each lookup first checks that the signed-in user
 * has a user row in the tenant and returns an unauthorized result if not. The NSA lookup builds a
 * column filter from the request's FilterBy and SearchTerm, pages claims of type "1", and copies
 * each row into an NSAClaim inside the paging response. The litigation lookup loads every
 * non-deleted type "2" claim without paging. An empty result gives a not-found result, and any
 * exception becomes a server-error result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using cyrelor.Domain.Entities.ClaimAggregate;

namespace cyrelor.Application.Services;
public partial class ClaimService : IClaimService, IAppService
{
    /// <summary>
    /// Returns one page of NSA claims; paging comes from the request, and column matching comes
    /// from FilterBy with SearchTerm.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetNSAClaimsByFilter(NSAStatusEnum status, SearchPageRequest<ClaimSearchOptions> request)
    {
        try
        {
            // The search page built here carries the paging settings into ToSearchPageAsync below.
            var searchPage = request.MapToSearchPage<Claim, ClaimSearchOptions>();
            var userInfo = _currentUser.GetCurrentUser();
            // The user lookup is tenant-filtered, so a user id from another tenant finds no row
            // and the call ends as unauthorized.
            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
            if (user == null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }
            Func<IQueryable<Claim>, IQueryable<Claim>> statusFilter = status switch
            {
                NSAStatusEnum.All => q => q,
                NSAStatusEnum.Assigned => q => q,
                NSAStatusEnum.Pending => q => q,
                NSAStatusEnum.Reassigned => q => q,
                NSAStatusEnum.Reviewed => q => q,
                NSAStatusEnum.Submitted => q => q,
                _ => q => q
            };


            // If SearchTerm is not a date, the value stays at default(DateTime), so the
            // CreatedDate and UpdatedAt filters then look for that minimum date rather than
            // failing.
            if (!DateTime.TryParse(request.SearchTerm, out var cA))
            {
                cA = default;
            }
            // Taking .Date drops any time of day, so a term that includes a time still selects the
            // whole day.
            var createdAt = cA.Date;

            if (!DateTime.TryParse(request.SearchTerm, out var uA))
            {
                uA = default;
            }
            // The UpdatedAt filter uses this midnight value as a half-open range [updatedAt,
            // updatedAt + 1 day), which keeps the comparison on the raw column.
            var updatedAt = uA.Date;

            // Text columns match by substring through Contains, the other branches by Equals
            // against the raw search term; CreatedDate compares date parts only, UpdatedAt
            // matches any time within the searched date, and an unlisted option leaves the query
            // unfiltered.
            Func<IQueryable<Claim>, IQueryable<Claim>> filter = request.FilterBy switch{
                ClaimSearchOptions.AgingBucket => q => q.Where(t => t.AgingBucket.Equals(request.SearchTerm)),
                ClaimSearchOptions.Id => q => q.Where(t => t.Id.Equals(request.SearchTerm)),
                ClaimSearchOptions.ClaimID => q => q.Where(t => t.ClaimID.Equals(request.SearchTerm)),
                ClaimSearchOptions.DateOfService => q => q.Where(t => t.DateOfService.Equals(request.SearchTerm)),
                ClaimSearchOptions.InsuranceBalance => q => q.Where(t => t.InsuranceBalance.Equals(request.SearchTerm)),
                ClaimSearchOptions.MER => q => q.Where(t => t.MER.Equals(request.SearchTerm)),
                ClaimSearchOptions.PayerType => q => q.Where(t => t.PayerType.Contains(request.SearchTerm)),
                ClaimSearchOptions.PracticeName => q => q.Where(t => t.PracticeName.Contains(request.SearchTerm)),
                ClaimSearchOptions.ServiceType => q => q.Where(t => t.ServiceType.Contains(request.SearchTerm)),
                ClaimSearchOptions.Status or ClaimSearchOptions.StatusCode => q => q.Where(t => t.Status.Contains(request.SearchTerm)),
                ClaimSearchOptions.TotalPayment => q => q.Where(t => t.TotalPayment.Equals(request.SearchTerm)),
                ClaimSearchOptions.AssignedMember => q => q.Where(t => t.AssignedMember.Contains(request.SearchTerm)),
                ClaimSearchOptions.ChargeAmount => q => q.Where(t => t.ChargeAmount.Equals(request.SearchTerm)),
                ClaimSearchOptions.IsDeleted => q => q.Where(t => t.IsDeleted.Equals(request.SearchTerm)),
                ClaimSearchOptions.CreatedDate => q => q.Where(t => t.CreatedAt.Date == createdAt),
                ClaimSearchOptions.UpdatedAt =>q => q.Where(t => t.UpdatedAt >= updatedAt && t.UpdatedAt < updatedAt.AddDays(1)),
                ClaimSearchOptions.CreatedBy=> q => q.Where(t => t.CreatedBy.Equals(request.SearchTerm)),
                ClaimSearchOptions.UpdatedBy => q => q.Where(t => t.UpdatedBy.Equals(request.SearchTerm)),
                _ => q => q
                };

            // The query applies the tenant scope first, then keeps claims whose ClaimType, after
            // trimming and lowercasing, equals "1". It then applies statusFilter, and
            // ToSearchPageAsync applies the column filter and the page.
            var claims = await _context.Claims.FilterByTenant(_tenantProvider).AsQueryable().Where(c => c.ClaimType.ToLower().Trim() == "1".ToLower().Trim()).ApplyDynamicFilter(statusFilter)
            .ToSearchPageAsync(searchPage, filter);
            // A page with no rows returns not found rather than an empty list.
            if (claims == null || !claims.Data.Any())
            {
                return ApiResult.ResponseNotFound("No claims Found!");
            }
            List<NSAClaim> nSAClaims = new List<NSAClaim>();
            // Fields are copied one by one, so a property added to Claim reaches the response only
            // if it is also added here.
            foreach (var x in claims.Data.ToList())
            {
                nSAClaims.Add(new NSAClaim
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
                    IsDeleted = x.IsDeleted


                });
            }
            // The claims list is wrapped together with its count fields, which are set to zero
            // here.
            var result = new NSAClaimResponse {
                Claims = nSAClaims.ToList(),
                AssignedClaims = 0,
                PendingClaims =0,
                ReAssignedClaims =0,
                TotalClaims =0

            };
            // The paging metadata from the query result is kept, and only Data is replaced with
            // the NSA wrapper.
            var response = claims.MapToSearchPageResponse();
            response.Data = result;
            return ApiResult.ResponseSuccess(response);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when one exists, because wrapped
            // data-access errors usually carry the useful text there; otherwise the exception's
            // own message is used.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
    /// <summary>
    /// Returns every litigation claim in the tenant as one unpaged collection.
    /// </summary>
    public async Task<ApiResult<ICollection<LitigationClaim>>> GetLitigationClaims(int litigationClaimStatus)
    {
        try
        {
            var userInfo = _currentUser.GetCurrentUser();

            // This uses the same tenant-scoped user check as the NSA lookup, so a user outside the
            // tenant is also treated as unauthorized.
            var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (user == null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }

            // This query matches ClaimType "2" exactly, without trimming, and excludes
            // soft-deleted rows. The whole result is loaded into memory.
            var claims = await _context.Claims.FilterByTenant(_tenantProvider).AsQueryable().Where(c => c.ClaimType == "2").Where(c => c.IsDeleted ==false).ToListAsync();

            // When no rows match, the result is not found rather than an empty collection.
            if (claims == null || !claims.Any())
            {
                return ApiResult.ResponseNotFound("No claims Found!");
            }



            // Each claim is converted through ToClaimResponse with LitigationClaim as the target
            // type, and the results are materialized into a list.
            return ApiResult.ResponseSuccess<ICollection<LitigationClaim>>(claims.Select(ToClaimResponse<LitigationClaim>).ToList());

        }
        catch (Exception ex)
        {
            // As in the NSA lookup, the inner exception's message is returned when present,
            // otherwise the exception's own message.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
}
