/*
 * Builds one page of claims for the All Claims list of a module and wraps it in an ApiResult. The
 * search term is first parsed into a date, decimal or Guid as the chosen field needs. Separate
 * query filters are then built for the search field, the creation-date range, the user's
 * visibility level and the user's role. These filters are chained onto the tenant-filtered claims
 * set from the context, along with an optional arbitration split for one module. The result is
 * sorted, paged in the database and projected into response rows, with a TotalPayment sum taken
 * over the whole filtered query. It uses the partial class's _currentUser,
 * _visibilityLevelService, _context and _tenantProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Application.Helpers;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests;
using cyrelor.Application.Responses;
using ClaimResponse = cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using Microsoft.AspNetCore.Http;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// startDate and endDate are strings, and the date filter applies only when both are
        /// non-null. source is read only for the one module id checked further down. When the page
        /// comes back empty, the method returns not found instead of an empty success.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> AllClaims(SearchPageRequest<AllClaimsSearchOptions> request, Guid appModuleId, string startDate, string endDate, OrderByEnums.ClaimsOrderBy orderBy, bool orderByDesc, ArbitrationClaimsEnum? source)
        {
            try
            {
                // The paging settings mapped here are handed to ToSearchPageAsync once the query
                // has been filtered and sorted.
                var searchPage = request.MapToSearchPage<Domain.Entities.ClaimAggregate.Claim, AllClaimsSearchOptions>();

                // The current user's Id is used both for the visibility lookup and for the
                // pending-assignment checks. Their RoleName decides whether the admin bypass
                // applies.
                var userInfo = _currentUser.GetCurrentUser();
                var userId = userInfo.Id;

                // An unparseable term on a date field becomes DateTime.MinValue, so the filter
                // then matches only rows whose date equals that minimum. Other fields also get
                // MinValue, but their filters never read it. .Date drops the time, because the
                // filters compare whole days.
                var dateSearchTerm = request.FilterBy is AllClaimsSearchOptions.BillingProviderReportDate
       or AllClaimsSearchOptions.PaidAmountReportDate
       or AllClaimsSearchOptions.DateOfService
       or AllClaimsSearchOptions.CreatedAt
       or AllClaimsSearchOptions.UpdatedAt
        ? (DateTime.TryParse(request.SearchTerm, out var parsedDate) ? parsedDate : DateTime.MinValue).Date
           : DateTime.MinValue;

                // The number is matched exactly, not by range. For example, "150.5" on
                // ChargeAmount keeps only rows equal to 150.5, while "abc" parses to zero and
                // keeps rows whose amount is 0.
                var decimalSearchTerm = request.FilterBy is AllClaimsSearchOptions.ChargeAmount
                or AllClaimsSearchOptions.MER
                or AllClaimsSearchOptions.TotalPayment
                or AllClaimsSearchOptions.InsuranceBalance
                or AllClaimsSearchOptions.AgingBucket
                    ? (decimal.TryParse(request.SearchTerm, out var parsedDecimal) ? parsedDecimal : decimal.Zero)
                    : decimal.Zero;

                // A term that is not a valid Guid on CreatedBy or UpdatedBy becomes Guid.Empty,
                // which is then compared for equality like any other value.
                var guidSearchTerm = request.FilterBy is AllClaimsSearchOptions.CreatedBy
                                        or AllClaimsSearchOptions.UpdatedBy
                    ? (Guid.TryParse(request.SearchTerm, out var parsedGuid) ? parsedGuid : Guid.Empty)
                    : Guid.Empty;

                // The cast on the first arm gives the switch expression its type, so the remaining
                // bare lambdas convert to it. Text fields use a LIKE pattern wrapped in %, so
                // "smi" becomes "%smi%", a substring match. Most arms also require IsDeleted ==
                // false. The default arm adds no condition at all, not even the deleted check.
                var searchFilter = request.FilterBy switch
                {
                    AllClaimsSearchOptions.ID => (Func<IQueryable<Claim>, IQueryable<Claim>>)
                        (q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.Id.ToString(), "%" + request.SearchTerm + "%"))),
                    AllClaimsSearchOptions.ClaimID => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.ClaimID.ToString(), "%" + request.SearchTerm + "%")),
                    AllClaimsSearchOptions.PracticeName => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.PracticeName, "%" + request.SearchTerm + "%")),
                    AllClaimsSearchOptions.ServiceTypeCode => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.ServiceType, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.DateOfService => q => q.Where(x => x.IsDeleted == false && (x.DateOfService == dateSearchTerm)),
                AllClaimsSearchOptions.ChargeAmount => q => q.Where(x => x.IsDeleted == false && x.ChargeAmount == decimalSearchTerm),
                AllClaimsSearchOptions.ChargeId => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.ChargeID, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.MER => q => q.Where(x => x.IsDeleted == false && x.MER == decimalSearchTerm),
                AllClaimsSearchOptions.TotalPayment => q => q.Where(x => x.IsDeleted == false && x.TotalPayment == decimalSearchTerm),
                AllClaimsSearchOptions.InsuranceBalance => q => q.Where(x => x.IsDeleted == false && x.InsuranceBalance == decimalSearchTerm),
                AllClaimsSearchOptions.AgingBucket => q => q.Where(x => x.IsDeleted == false && x.AgingBucket == decimalSearchTerm),
                AllClaimsSearchOptions.PayerType => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.PayerType, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.ResponsiblePayer => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.ResponsiblePayer, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.RenderingProvider => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.RenderingProvider, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.PatientName => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.PatientName, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.AssignedMember => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.AssignedMember, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.CreatedBy => q => q.Where(x => x.IsDeleted == false && x.CreatedBy == guidSearchTerm),
                AllClaimsSearchOptions.UpdatedBy => q => q.Where(x => x.IsDeleted == false && x.UpdatedBy == guidSearchTerm),
                AllClaimsSearchOptions.CreatedAt => q => q.Where(x => x.IsDeleted == false && (x.CreatedAt.Date == dateSearchTerm)),
                AllClaimsSearchOptions.UpdatedAt => q => q.Where(x => x.IsDeleted == false && x.UpdatedAt.HasValue && x.UpdatedAt.Value.Date == dateSearchTerm),
                AllClaimsSearchOptions.ClaimConfigurationStatus => q => q.Where(x => x.IsDeleted == false && (x.ClaimConfigurationStatus != null && x.ClaimConfigurationStatus.Name.Contains(request.SearchTerm))),
                AllClaimsSearchOptions.ClaimConfigurationReason => q => q.Where(x => x.IsDeleted == false && (x.ClaimConfigurationReason != null && x.ClaimConfigurationReason.Name.Contains(request.SearchTerm))),
                AllClaimsSearchOptions.IcdCode1 => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.DiagnosisCode1, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.IcdCode2 => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.DiagnosisCode2, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.IcdCode3 => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.DiagnosisCode3, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.IcdCode4 => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.DiagnosisCode4, "%" + request.SearchTerm + "%")),
                _ => q => q
            };


                // Determine Date Filter
                DateTime sDate; DateTime eDate;
                // A start date that fails to parse falls back to DateTime.MinValue, so the range
                // then has no lower limit.
                sDate = DateTime.TryParse(startDate, out var sD) ? sD.Date : DateTime.MinValue.Date;
                // Adding 23:59:59 makes the end day inclusive: an end date of day D covers up to D
                // at 23:59:59. An unparseable end becomes MinValue plus that time, so no real
                // CreatedAt falls inside the range.
                eDate = (DateTime.TryParse(endDate, out var eD) ? eD.Date : DateTime.MinValue.Date) + new TimeSpan(23, 59, 59);

                // The null check is on the raw strings, not on whether they parsed. Two non-null
                // but invalid strings still apply the range built above.
                Func<IQueryable<Claim>, IQueryable<Claim>> dateFilter = (startDate == null || endDate == null)
                    ? q => q : q => q.Where(x => x.CreatedAt >= sDate && x.CreatedAt <= eDate);

                // Determine Visibility
                var visibilityLevel = await _visibilityLevelService.GetVisibilityAsync(userId, "All Claims", appModuleId);

                // Only Own narrows the results, to non-deleted claims with a pending assignment to
                // this user. All, Team and any other level pass the query through unchanged.
                Func<IQueryable<Claim>, IQueryable<Claim>> visibilityFilter = visibilityLevel switch
                {
                    PermissionVisibilityLevel.All => q => q, // no extra filtering
                    PermissionVisibilityLevel.Team => q => q, // no extra filtering
                    PermissionVisibilityLevel.Own => q => q.Where(x => x.IsDeleted == false && x.ClaimAssignments.Any(x => x.Status.ToLower() == "pending" && x.AssignedUserId == userId)),
                    _ => q => q
                };

                // ClaimAssignments and their AssignedUser are eagerly loaded so the AssignedMember
                // projection below can read FullName from memory. The inline Where compares the
                // role name case-insensitively. Any role other than "admin" keeps only claims with
                // a pending assignment to the user, whatever the visibility level was. Filters are
                // chained in order: tenant, visibility, role, date range, then search.
                var query = _context.Claims.Include("ClaimAssignments.AssignedUser").FilterByTenant(_tenantProvider)
                         .ApplyDynamicFilter(visibilityFilter)
                         .Where(x => (userInfo.RoleName.ToLower() != "admin"
                                      && x.ClaimAssignments.Any(x => x.Status.ToLower() == "pending" && x.AssignedUserId == userId))
                                     || userInfo.RoleName.ToLower() == "admin")
                         .AsQueryable()
                         .ApplyDynamicFilter(dateFilter)
                         .ApplyDynamicFilter(searchFilter);

                // The arbitration split applies only to the module with this exact id, before
                // sorting and paging, so pages and totals hold only the claims of the source.
                if (appModuleId == Guid.Parse("C8B24B21-4116-48D7-AFA6-9E9E086A78B7"))
                {
                    // The imported claim ids for this module are loaded into memory and sent to
                    // the query as a list.
                    var arbitrationImportedIds = _context.ImportedClaims
                    .Where(c => c.AppModuleId == appModuleId).Select(c => c.ImportedClaimId).ToList();

                    // Any source value other than Arbitration, null included, takes the else
                    // branch and excludes the imported ids.
                    if (source == ArbitrationClaimsEnum.Arbitration)
                    {
                        query = query
            .Where(c => arbitrationImportedIds.Contains(c.Id)); // Show only arbitration claims
                    }
                    else
                    {
                        // Both branches test membership in the same in-memory id list, so the two
                        // results split this module's claims between them.
                        query = query
            .Where(c => !arbitrationImportedIds.Contains(c.Id)); // Hide arbitration claims
                    }
                }

                // An orderBy value with no arm leaves the query unsorted, so paging then follows
                // whatever order the database returns.
                var sortedQuery = orderBy switch
                {
                    OrderByEnums.ClaimsOrderBy.PracticeName => (orderByDesc ? query.OrderByDescending(u => u.PracticeName) : query.OrderBy(u => u.PracticeName)),
                    OrderByEnums.ClaimsOrderBy.RenderingProvider => (orderByDesc ? query.OrderByDescending(u => u.RenderingProvider) : query.OrderBy(u => u.RenderingProvider)),
                    OrderByEnums.ClaimsOrderBy.PatientName => (orderByDesc ? query.OrderByDescending(u => u.PatientName) : query.OrderBy(u => u.PatientName)),
                    OrderByEnums.ClaimsOrderBy.ResponsiblePayer => (orderByDesc ? query.OrderByDescending(u => u.ResponsiblePayer) : query.OrderBy(u => u.ResponsiblePayer)),
                    OrderByEnums.ClaimsOrderBy.DateOfService => (orderByDesc ? query.OrderByDescending(u => u.DateOfService) : query.OrderBy(u => u.DateOfService)),
                    OrderByEnums.ClaimsOrderBy.ChargeID => (orderByDesc ? query.OrderByDescending(u => u.ChargeID) : query.OrderBy(u => u.ChargeID)),
                    OrderByEnums.ClaimsOrderBy.CreatedDate => (orderByDesc ? query.OrderByDescending(u => u.CreatedDate) : query.OrderBy(u => u.CreatedDate)),
                    OrderByEnums.ClaimsOrderBy.AgingBucket => (orderByDesc ? query.OrderByDescending(u => u.AgingBucket) : query.OrderBy(u => u.AgingBucket)),
                    OrderByEnums.ClaimsOrderBy.ChargeAmount => (orderByDesc ? query.OrderByDescending(u => u.ChargeAmount) : query.OrderBy(u => u.ChargeAmount)),
                    OrderByEnums.ClaimsOrderBy.MER => (orderByDesc ? query.OrderByDescending(u => u.MER) : query.OrderBy(u => u.MER)),
                    OrderByEnums.ClaimsOrderBy.TotalPayment => (orderByDesc ? query.OrderByDescending(u => u.TotalPayment) : query.OrderBy(u => u.TotalPayment)),
                    OrderByEnums.ClaimsOrderBy.InsuranceBalance => (orderByDesc ? query.OrderByDescending(u => u.InsuranceBalance) : query.OrderBy(u => u.InsuranceBalance)),
                    OrderByEnums.ClaimsOrderBy.PayerType => (orderByDesc ? query.OrderByDescending(u => u.PayerType) : query.OrderBy(u => u.PayerType)),
                    OrderByEnums.ClaimsOrderBy.AssignedMember => (orderByDesc ? query.OrderByDescending(u => u.AssignedMember) : query.OrderBy(u => u.AssignedMember)),
                    OrderByEnums.ClaimsOrderBy.ClaimConfigurationStatus => (orderByDesc ? query.OrderByDescending(u => u.ClaimConfigurationStatus.Name) : query.OrderBy(u => u.ClaimConfigurationStatus.Name)),
                    OrderByEnums.ClaimsOrderBy.ClaimConfigurationReason => (orderByDesc ? query.OrderByDescending(u => u.ClaimConfigurationReason.Name) : query.OrderBy(u => u.ClaimConfigurationReason.Name)),
                    OrderByEnums.ClaimsOrderBy.CreatedBy => (orderByDesc ? query.OrderByDescending(u => u.CreatedBy) : query.OrderBy(u => u.CreatedBy)),
                    OrderByEnums.ClaimsOrderBy.UpdatedBy => (orderByDesc ? query.OrderByDescending(u => u.UpdatedBy) : query.OrderBy(u => u.UpdatedBy)),
                    OrderByEnums.ClaimsOrderBy.CreatedAt => (orderByDesc ? query.OrderByDescending(u => u.CreatedAt) : query.OrderBy(u => u.CreatedAt)),
                    OrderByEnums.ClaimsOrderBy.UpdatedAt => (orderByDesc ? query.OrderByDescending(u => u.UpdatedAt) : query.OrderBy(u => u.UpdatedAt)),
                    _ => query
                };

                // Paging runs in the database, so TotalCount and the page contents reflect every
                // filter above, the arbitration split included.
                var parsedSearchPage = await sortedQuery.ToSearchPageAsync(searchPage);

                // A null search page and an empty page both fall through to the not-found result.
                // That includes a page number past the last page.
                if (parsedSearchPage is not null && parsedSearchPage.Data.Any())
                {
                    // Materialising once here reads the page's rows once.
                    var claims = parsedSearchPage.Data.ToList();

                    if (claims.Any())
                    {
                        int assignedClaimsCount = claims.Count();
                        var claimResp = new List<ClaimResponse.AllClaims>();

                        foreach (var claim in claims)
                        {
                            // AssignedMember takes the first pending, non-deleted assignment whose
                            // AppModuleId matches the claim's own module. It falls back to an
                            // empty string when there is no such assignment or no loaded user.
                            // Status is lowercased, so "Pending" and "PENDING" both match.
                            claimResp.Add(new ClaimResponse.AllClaims
                            {
                                Id = claim.Id,
                                ClaimID = claim.ClaimID,
                                PracticeName = claim.PracticeName,
                                DateOfService = claim.DateOfService,
                                CreatedDate = claim.CreatedDate,
                                AgingBucket = claim.AgingBucket,
                                ChargeAmount = claim.ChargeAmount,
                                ChargeId = claim.ChargeID,
                                MER = claim.MER,
                                TotalPayment = claim.TotalPayment,
                                InsuranceBalance = claim.InsuranceBalance,
                                PayerType = claim.PayerType,
                                ServiceType = claim.ServiceType,
                                AssignedMember = claim.ClaimAssignments.Where(x => x.Status.ToLower() == "pending" && x.IsDeleted == false && x.AppModuleId == claim.AppModuleId).FirstOrDefault()?.AssignedUser?.FullName ?? string.Empty,
                                Status = claim.Status,
                                StatusCode = claim.StatusCode,
                                CreatedBy = claim.CreatedBy,
                                UpdatedBy = claim.UpdatedBy,
                                CreatedAt = claim.CreatedAt,
                                UpdatedAt = claim.UpdatedAt
                            });
                        }

                        // The paging metadata is taken from the search page.
                        var mapedData = parsedSearchPage.MapToSearchPageResponse();
                        // The assigned, pending, resolved, aging and resolution figures are always
                        // zero here. TotalClaims is the search page's count.
                        mapedData.Data = new ClaimResponse.AllClaimsResponse
                        {
                            Claims = claimResp.ToList(),
                            AssignedClaims = 0,
                            PendingClaims = 0,
                            ResolvedClaims = 0,
                            TotalClaims = parsedSearchPage.TotalCount,
                            ClaimsByAgingBucket = 0,
                            OutstandingARAmount = await query.SumAsync(c => c.TotalPayment),
                            ResolutionRate = 0,
                        };

                        // OutstandingARAmount was summed over query, the filtered but unpaged set,
                        // so it covers every matching claim and not only this page's rows.
                        return ApiResult.ResponseSuccess(mapedData);
                    }
                }

                // Reached when the page holds no rows. The message is the same whether the filters
                // matched nothing or the page index ran past the data.
                return ApiResult.ResponseNotFound("No Claims Found!");
            }
            catch (Exception e)
            {
                // Every exception, from the database calls included, becomes a server-error
                // result. It carries the inner exception's message when there is one, and
                // otherwise the exception's own message.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }
    }
}
