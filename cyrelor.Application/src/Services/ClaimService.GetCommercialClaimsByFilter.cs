/*
 * Returns one page of commercial claims for the current tenant, narrowed by a single search field
 * that the request chooses. The chosen field decides how the search text is read (as a date, a
 * decimal or a Guid) and which Where clause is built. The query loads claims with their
 * assignments and assigned users, keeps ClaimType "0", and pages the result using that clause.
 * Each claim on the page becomes a flat CommercialClaims row, and the rows and the total count are
 * wrapped in a paged response. Any exception is turned into a server-error result instead of being
 * thrown.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services;

public partial class ClaimService : IClaimService
{
    public async Task<ApiResult<SearchPageResponse<CommercialClaimsSearchOptions>>> GetCommercialClaimsByFilter(CommercialStatusEnum status, SearchPageRequest<CommercialClaimsSearchOptions> request)
    {
        try
        {
            // The paging object built here is later passed to ToSearchPageAsync together with the
            // selected search clause.
            SearchPage<Claim, CommercialClaimsSearchOptions> graphql = request.MapToSearchPage<Claim, CommercialClaimsSearchOptions>();

            Guid id = _currentUser.GetCurrentUser().Id;
            // Every status value, and any value not listed, maps to a function that returns the
            // query unchanged, so the status argument does not narrow the result.
            Func<IQueryable<Claim>, IQueryable<Claim>> currentStatusOption = status switch
            {
                CommercialStatusEnum.Assigned => q => q,
                CommercialStatusEnum.Pending => q => q,
                CommercialStatusEnum.PartiallyResolved => q => q,
                CommercialStatusEnum.Declined => q => q,
                CommercialStatusEnum.Resolved => q => q,
                _ => q => q
            };

            // The search text is parsed as a date only for the four date fields, and only the day
            // part is kept so comparisons work day by day. Text that does not parse, or any other
            // field, gives DateTime.MinValue.
            DateTime dateSearchTerm = request.FilterBy == CommercialClaimsSearchOptions.CreatedDate ||
                                      request.FilterBy == CommercialClaimsSearchOptions.AgingDueDate ||
                                      request.FilterBy == CommercialClaimsSearchOptions.UpdatedDate ||
                                      request.FilterBy == CommercialClaimsSearchOptions.CreatedDateRange ? DateTime.TryParse(request.SearchTerm, out DateTime parsedDate) ? parsedDate.Date : DateTime.MinValue : DateTime.MinValue;

            // Text that does not parse gives zero, so a term such as "abc" on ChargeAmount matches
            // claims whose ChargeAmount is 0.
            decimal decimalSearchTerm = request.FilterBy == CommercialClaimsSearchOptions.ChargeAmount ||
                                        request.FilterBy == CommercialClaimsSearchOptions.MER ||
                                        request.FilterBy == CommercialClaimsSearchOptions.TotalPayment ||
                                        request.FilterBy == CommercialClaimsSearchOptions.InsuranceBalance ||
                                        request.FilterBy == CommercialClaimsSearchOptions.RetractionRate ? decimal.TryParse(request.SearchTerm, out decimal parsedDecimal) ? parsedDecimal : decimal.Zero : decimal.Zero;

            // Text that does not parse gives Guid.Empty, and only claims whose CreatedBy or
            // UpdatedBy equals Guid.Empty would then match.
            Guid guidSearchTerm = request.FilterBy == CommercialClaimsSearchOptions.CreatedBy ||
                                  request.FilterBy == CommercialClaimsSearchOptions.UpdatedBy ? Guid.TryParse(request.SearchTerm, out Guid parsedGuid) ? parsedGuid : Guid.Empty : Guid.Empty;
            // Text fields match by substring with Contains. Amounts, Guids and the single-day date
            // fields need an exact match. UpdatedDate keeps claims updated on or after the given
            // day. CreatedDateRange covers the given day through 31 days later, both ends
            // included. Any unlisted field leaves the query unfiltered. Assigned tests the claim's
            // own AssignedMember column rather than its assignments.
            Func<IQueryable<Claim>, IQueryable<Claim>> selectedSearchOption = request.FilterBy switch
            {
                CommercialClaimsSearchOptions.Client => q => q.Where(c => c.PracticeName.Contains(request.SearchTerm)),
                CommercialClaimsSearchOptions.CreatedDate => q => q.Where(c => c.CreatedDate.Value.Date == dateSearchTerm),
                CommercialClaimsSearchOptions.AgingDueDate => q => q.Where(c => c.AgingDueDate.HasValue && c.AgingDueDate.HasValue && c.AgingDueDate.Value.Date == dateSearchTerm),
                CommercialClaimsSearchOptions.ChargeAmount => q => q.Where(c => c.ChargeAmount == decimalSearchTerm),
                CommercialClaimsSearchOptions.MER => q => q.Where(c => c.MER == decimalSearchTerm),
                CommercialClaimsSearchOptions.TotalPayment => q => q.Where(c => c.TotalPayment == decimalSearchTerm),
                CommercialClaimsSearchOptions.InsuranceBalance => q => q.Where(c => c.InsuranceBalance == decimalSearchTerm),
                CommercialClaimsSearchOptions.RetractionRate => q => q.Where(c => c.RetractionRate == decimalSearchTerm),
                CommercialClaimsSearchOptions.PayerType => q => q.Where(c => c.PayerType.Contains(request.SearchTerm)),
                CommercialClaimsSearchOptions.ServiceType => q => q.Where(c => c.ServiceType.Contains(request.SearchTerm)),
                CommercialClaimsSearchOptions.Assigned => q => q.Where(c => c.AssignedMember.Contains(request.SearchTerm)),
                CommercialClaimsSearchOptions.Status => q => q.Where(c => c.Status.Contains(request.SearchTerm)),
                CommercialClaimsSearchOptions.RetractionStatus => q => q.Where(c => c.StatusCode.Contains(request.SearchTerm)),
                CommercialClaimsSearchOptions.CreatedBy => q => q.Where(c => c.CreatedBy == guidSearchTerm),
                CommercialClaimsSearchOptions.UpdatedBy => q => q.Where(c => c.UpdatedBy == guidSearchTerm),
                CommercialClaimsSearchOptions.UpdatedDate => q => q.Where(c => c.UpdatedAt.HasValue && c.UpdatedAt.Value.Date >= dateSearchTerm.Date),
                CommercialClaimsSearchOptions.CreatedDateRange => q => q.Where(c => c.CreatedDate.Value.Date >= dateSearchTerm.Date
                                                                && c.CreatedDate.Value.Date <= dateSearchTerm.Date.AddDays(31)),
                _ => q => q
            };

            // Loads each claim with its assignments and their assigned users so the assigned
            // member can be read below without further queries. Only the current tenant's claims
            // whose ClaimType is "0" are kept, then the status option is applied, and
            // paging runs with the selected search filter.
            SearchPage<Claim, CommercialClaimsSearchOptions>? domains = await _context.Claims.Include(p => p.ClaimAssignments).ThenInclude(x => x.AssignedUser).FilterByTenant(_tenantProvider).AsQueryable().Where(c => c.ClaimType == "0").ApplyDynamicFilter(currentStatusOption).ToSearchPageAsync<Claim, CommercialClaimsSearchOptions>(graphql, selectedSearchOption);


            // check if claims exit
            if (domains == null || !domains.Data.Any())
            {
                // An empty page counts as not found, not as a successful empty list.
                return ApiResult.ResponseNotFound("No Claims Found!");
            }

            List<Claim> claims = domains.Data.ToList();
            if (!claims.Any())
            {
                return ApiResult.ResponseNotFound("No Claims Found!");
            }

            // The total is taken from the paging result rather than from the number of rows on
            // this page.
            int totalClaims = domains.TotalCount;

            ICollection<CommercialClaims> commercialClaims = new List<CommercialClaims>();
            foreach (Claim claim in claims)
            {
                // Mapping runs in memory over claims that are already loaded. It relies on the
                // Include/ThenInclude above so that assignments and their users are present.
                commercialClaims.Add(new CommercialClaims()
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
                });
            }

            // The mapped rows and the overall total are carried together in one response object.
            CommercialClaimsResponse response = new()
            {
                Claims = commercialClaims.ToList(),
                AssignedClaims = 0,
                PendingClaims = 0,
                ResolvedClaims = 0,
                TotalClaims = totalClaims
            };


            // Paging metadata is copied from the query result, and Data is then replaced so that
            // it holds the mapped response instead of Claim entities.
            var pagedResponse = domains.MapToSearchPageResponse<Claim, CommercialClaimsSearchOptions>();
            pagedResponse.Data = response;

            return ApiResult.ResponseSuccess(pagedResponse);

        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one, since it usually holds
            // the database-level cause.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
}
