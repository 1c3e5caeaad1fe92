/*
 * Builds one page of tenant-scoped claims for an arbitration view and wraps it in an ApiResult.
 * The query loads each claim with its assignments and their assigned users, passes through a
 * status-based filter, and is paged by ToSearchPageAsync. Each claim on the page is copied into an
 * ArbitrationClaims model, and the page metadata is then re-wrapped around an
 * ArbitrationClaimsResponse. Any exception becomes a server-error result.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Shared.Abstractions;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        public async Task<ApiResult<SearchPageResponse<ArbitrationClaimsSearchOptions>>> GetArbitrationClaims(ArbitrationStatusEnum status)
        {
            try
            {
                // The request is built fresh rather than taken from the caller, so the page
                // settings come from SearchPageRequest's defaults.
                var request = new SearchPageRequest<ArbitrationClaimsSearchOptions>();
                var searchPage = request.MapToSearchPage<Claim, ArbitrationClaimsSearchOptions>();
                _ = _currentUser.GetCurrentUser().Id;

                // The delegate is handed to ApplyDynamicFilter, so any per-status narrowing of the
                // query belongs inside this switch.
                Func<IQueryable<Claim>, IQueryable<Claim>> predicate = q =>
                {
                    return status switch
                    {
                        ArbitrationStatusEnum.All => q,
                        ArbitrationStatusEnum.Assigned => q,
                        ArbitrationStatusEnum.Pending => q,
                        ArbitrationStatusEnum.Disputed => q,
                        ArbitrationStatusEnum.Resolved => q,
                        _ => q
                    };

                };

                // Include and ThenInclude eager-load assignments and their users, which the
                // AssignedMember lookup below reads from memory for each claim.
                var query = _context.Claims.Include(x => x.ClaimAssignments)
                         .ThenInclude(p => p.AssignedUser)
                         .FilterByTenant(_tenantProvider)
                         .AsQueryable()
                         .ApplyDynamicFilter(predicate);

                var data = await query.ToSearchPageAsync(searchPage);

                // A null page or a page with no rows returns a not-found result instead of an
                // empty list.
                if (data == null || !data.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Claims Found!");
                }

                var result = data.Data.ToList();
                if (!result.Any())
                {
                    return ApiResult.ResponseNotFound("No Claims Found!");
                }
                var claims = new List<ArbitrationClaims>();
                foreach (var claim in result)
                {
                    // AssignedMember takes the first assignment whose status is "pending" in any
                    // letter case, is not deleted and shares the claim's AppModuleId. For example,
                    // with assignments [Completed by A, Pending by B], it yields B's full name;
                    // with no match, or a null user, it yields an empty string.
                    var model = new ArbitrationClaims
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
                        AssignedMember = claim.ClaimAssignments.Where(x => x.Status.ToLower() == "pending" && !x.IsDeleted && x.AppModuleId == claim.AppModuleId).FirstOrDefault()?.AssignedUser?.FullName ?? string.Empty,
                        Status = claim.Status,
                        StatusCode = claim.StatusCode,
                        CreatedBy = claim.CreatedBy,
                        UpdatedBy = claim.UpdatedBy,
                        CreatedAt = claim.CreatedAt,
                        UpdatedAt = claim.UpdatedAt
                    };
                    claims.Add(model);
                }

                var claimResult = new ArbitrationClaimsResponse
                {
                    Claims = claims.ToList(),
                    AssignedClaims = 0,
                    PendingClaims = 0,
                    ResolvedClaims = 0,
                    TotalClaims = 0
                };

                // Paging metadata is mapped from the claim page, and then its Data is replaced
                // with the arbitration response object.
                var baseResponse = data.MapToSearchPageResponse<Claim, ArbitrationClaimsSearchOptions>();
                baseResponse.Data = claimResult;

                return ApiResult.ResponseSuccess(baseResponse);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred, because it usually carries the
                // underlying cause; the outer message is used when there is no inner exception.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
