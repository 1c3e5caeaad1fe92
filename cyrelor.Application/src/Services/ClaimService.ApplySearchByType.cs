/*
 * Returns one page of claims for an app module, filtered by a single search field and sorted by a
 * chosen column, together with dashboard counts for that module. The search filter and the
 * visibility filter are first built as query-to-query functions; the base claims query is then
 * built, and the visibility filter, division rule, search filter and ordering are applied to it
 * before one page is fetched. The page is projected to AllClaims rows. Tab and KPI counts from
 * GetTabbedClaimsCounts, the newest imported-claims count and a sum over the whole filtered query
 * complete the response.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using cyrelor.Shared.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /*---Get All Claims Using Filteration--*/
        public async Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> ApplySearchByType(SearchPageRequest<AllClaimsSearchOptions> request, Guid appModuleId, ClaimsOrderBy orderBy, bool orderByDesc, bool isShowingUnIdentifiedClaims, ArbitrationClaimsEnum? source)
        {
            // Any exception thrown below becomes a server-error result rather than propagating to
            // the caller.
            try
            {
                #region Request Filteration and Visibility Level
                // The paging request is converted once here and only used when the page is
                // fetched, after every filter and ordering has been applied.
                var searchRequest = request.MapToSearchPage<Claim, AllClaimsSearchOptions>();
                // The current user's id drives both the visibility lookup and the
                // limited-visibility rule, which keeps only claims assigned to this user.
                var currentUser = _currentUser.GetCurrentUser();
                var userId = currentUser.Id;
                DateTime StartDate;
                DateTime EndDate;

                // Only the date-based filters read SearchTerm as a range; the parsed bounds are
                // captured by the date lambdas in the search filter below.
                if (request.FilterBy == AllClaimsSearchOptions.AR_Aging_Days ||
                    request.FilterBy == AllClaimsSearchOptions.Charge_Date ||
                    request.FilterBy == AllClaimsSearchOptions.Created_Date ||
                    request.FilterBy == AllClaimsSearchOptions.Modified_Date)
                {
                    (StartDate, EndDate) = IAppService.ParseDateRange(request.SearchTerm);
                }
                else
                {
                    // Non-date filters get the widest possible range, so the captured bounds are
                    // always assigned before the lambdas can use them.
                    StartDate = DateTime.MinValue;
                    EndDate = DateTime.MaxValue;
                }

                // The amount filters below match on text, not on this parsed value.
                if (request.FilterBy == AllClaimsSearchOptions.Charge_Amount ||
                    request.FilterBy == AllClaimsSearchOptions.MER ||
                    request.FilterBy == AllClaimsSearchOptions.Total_Payment ||
                    request.FilterBy == AllClaimsSearchOptions.Estimated_Insurance||
                    request.FilterBy == AllClaimsSearchOptions.Estimated_Patinet)
                {
                    if (decimal.TryParse(request.SearchTerm, out var decimalValue))
                    {
                    }
                }

                Guid AssignedUserId;
                // The same parsed id serves both the user filter and the team filter, and the
                // lambdas compare it against different columns.
                if (request.FilterBy == AllClaimsSearchOptions.AssignedUserId || request.FilterBy == AllClaimsSearchOptions.AssignedUserTeamId)
                {
                    // Text that does not parse as a Guid falls back to Guid.Empty instead of
                    // failing the request.
                    if (!Guid.TryParse(request.SearchTerm, out AssignedUserId))
                    {
                        AssignedUserId = Guid.Empty;
                    }
                }
                else
                    AssignedUserId = Guid.Empty;

                #endregion

                #region Query

                // Each case only builds a function, and nothing runs until ApplyDynamicFilter is
                // called near the end of the query. Name searches use plain Contains, while the
                // NPI, location, CPT code and CPT description searches lower-case both sides.
                // Amount filters match a substring of the value's text, so the term "12" matches a
                // charge of 1250.00. Service_Facility_Name and ServiceFacility both search
                // LocationName. The team filter keeps a claim when any assigned user belongs to a
                // team with the parsed id. Unlisted options, None included, leave the query
                // unchanged.
                Func<IQueryable<Claim>, IQueryable<Claim>> searchFilter = request.FilterBy switch
                {
                    AllClaimsSearchOptions.None => q => q,
                    AllClaimsSearchOptions.Rendering_Provider => q => q.Where(x => x.RenderingProvider.Contains(request.SearchTerm)),
                    AllClaimsSearchOptions.Patient_Name => q => q.Where(x => x.PatientName.Contains(request.SearchTerm)),
                    AllClaimsSearchOptions.Practice_Name => q => q.Where(x => x.PracticeName.Contains(request.SearchTerm)),
                    AllClaimsSearchOptions.Charge_Date => q => q.Where(w => StartDate <= (w.DateOfService) && (w.DateOfService) <= EndDate),
                    AllClaimsSearchOptions.Created_Date => q => q.Where(w => StartDate <= w.CreatedAt && w.CreatedAt <= EndDate),
                    AllClaimsSearchOptions.Modified_Date => q => q.Where(w => StartDate <= w.UpdatedAt && w.UpdatedAt <= EndDate),

                    AllClaimsSearchOptions.PONFacilityName => q => q.Where(x => x.PONFacilityName.Contains(request.SearchTerm)),
                    AllClaimsSearchOptions.ServiceType => q => q.Where(x => x.ServiceType.Contains(request.SearchTerm)),
                    AllClaimsSearchOptions.AssessmentName => q => q.Where(x => x.AssessmentName.Contains(request.SearchTerm)),

                    AllClaimsSearchOptions.SecondaryPayer => q => q.Where(p => p.Claim_Total_Secondary_Payer_Paid_Amount.ToString().Contains(request.SearchTerm)),
                    AllClaimsSearchOptions.TertiaryPayer => q => q.Where(p => p.Claim_Total_Tertiary_Payer_Paid_Amount.ToString().Contains(request.SearchTerm)),

                    AllClaimsSearchOptions.Charge_Amount => q => q.Where(p => p.ChargeAmount.ToString().Contains(request.SearchTerm)),
                    AllClaimsSearchOptions.MER => q => q.Where(p => p.MER.ToString().Contains(request.SearchTerm)),
                    AllClaimsSearchOptions.Total_Payment => q => q.Where(p => p.TotalPayment.ToString().Contains(request.SearchTerm)),
                    AllClaimsSearchOptions.Estimated_Insurance => q => q.Where(p => p.EstimatedInsurance.ToString().Contains(request.SearchTerm)),
                    AllClaimsSearchOptions.Estimated_Patinet => q => q.Where(p => p.EstimatedPatient.ToString().Contains(request.SearchTerm)),

                    AllClaimsSearchOptions.Service_Facility_NPINumber => q => q.Where(x => x.ServiceFacilityNPINumber.ToLower().Contains(request.SearchTerm.ToLower())),

                    AllClaimsSearchOptions.Service_Facility_Name => q => q.Where(x => x.LocationName.ToLower().Contains(request.SearchTerm.ToLower())),

                    AllClaimsSearchOptions.ServiceFacility => q => q.Where(x => x.LocationName.ToLower().Contains(request.SearchTerm.ToLower())),

                    AllClaimsSearchOptions.BilledCptCode => q => q.Where(x => x.ProcedureCode.ToLower().Contains(request.SearchTerm.ToLower())),

                    AllClaimsSearchOptions.BilledCptCodeDescription => q => q.Where(x => x.BilledCptCodeDescription.ToLower().Contains(request.SearchTerm.ToLower())),

                    AllClaimsSearchOptions.AssignedUserId => q => q.Where(x => x.ClaimAssignments.Any(a => a.AssignedUserId == AssignedUserId)),
                    AllClaimsSearchOptions.AssignedUserTeamId => q => q.Where(x => x.ClaimAssignments.Any(a => a.AssignedUser.UserTeams.Any(t => t.TeamId == AssignedUserId))),

                    AllClaimsSearchOptions.Claim_Status => q => q.Where(x => x.ClaimConfigurationStatus.Name.Contains(request.SearchTerm)),

                    AllClaimsSearchOptions.Reason_In_AR => q => q.Where(x => x.ClaimConfigurationReason.Name.Contains(request.SearchTerm)),

                    _ => q => q
                };

                // The lookup is keyed by the user, the fixed section name "All Claims" and the
                // module, and the task is awaited in the visibility switch that follows.
                var visibilityLevelTask = _visibilityLevelService.GetVisibilityAsync(userId, "All Claims", appModuleId);
                #endregion

                #region Visibility Filtration

                // Full visibility leaves the query as it is, limited visibility keeps only claims
                // that have an assignment to the current user, and any other level also leaves the
                // query as it is.
                var visibilityFilter = (await visibilityLevelTask) switch
                {
                    PermissionVisibilityLevel.full => (Func<IQueryable<Claim>, IQueryable<Claim>>)(q => q),
                    PermissionVisibilityLevel.limited => (Func<IQueryable<Claim>, IQueryable<Claim>>)(q => q.Where(x => x.ClaimAssignments.Any(a => a.AssignedUserId == userId))),   
                    _ => q => q
                };
                #endregion
                #region Get Data
                // A claim belongs to the module when any of its assignments is for this module. If
                // none are, its own AppModuleId must match. So a claim assigned into this module
                // is listed here even when it was created under another module. The tenant filter,
                // the status and reason includes and the visibility filter follow.
                var query = _context.Claims
                      .Where(p => (p.ClaimAssignments != null && p.ClaimAssignments.Any(x => x.AppModuleId == appModuleId))
                               || (!p.ClaimAssignments.Any(x => x.AppModuleId == appModuleId) && p.AppModuleId == appModuleId))
                      .FilterByTenant(_tenantProvider)
                      .Include(x => x.ClaimConfigurationStatus)
                      .Include(x=>x.ClaimConfigurationReason)
                      .ApplyDynamicFilter(visibilityFilter)
                      .AsQueryable();

                if (isShowingUnIdentifiedClaims)
                {
                    // This replaces the base query rather than narrowing it, so the
                    // module-assignment rule does not carry over; the tenant and visibility filters
                    // and the status and reason Includes are applied again. A claim with no
                    // PayerTypeId matches here whatever its module.
                    query = _context.Claims
                        .Where(x => (x.AppModuleId == appModuleId && x.RuleID == Guid.Parse("00000000-0000-0000-0000-000000000000"))
                                 || x.PayerTypeId == null
                                 || x.PayerTypeId == Guid.Parse("00000000-0000-0000-0000-000000000000"))
                        .FilterByTenant(_tenantProvider)
                        .Include(x => x.ClaimConfigurationStatus)
                        .Include(x => x.ClaimConfigurationReason)
                        .ApplyDynamicFilter(visibilityFilter);
                }
                else
                {
                    // Assignments and their users are loaded only on this branch; the projection
                    // below reads them to name the assigned member.
                    query = query
                        .Include(clm => clm.ClaimAssignments)
                        .ThenInclude(clm => clm.AssignedUser);
                }

                // For the D1 and D2 modules, results are further restricted to claims whose
                // PracticeDivision equals "d1" or "d2" ignoring case. The two flags are also
                // passed on to the tab counts.
                var isDivisionOneModule = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.D1;
                var isDivisionTwoModule = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.D2;

                if (isDivisionOneModule)
                    query = query.Where(c => c.PracticeDivision.ToLower() == "d1");

                if (isDivisionTwoModule)
                    query = query.Where(c => c.PracticeDivision.ToLower() == "d2");

                // Apply Filter
                query = query
                    .ApplyDynamicFilter(searchFilter);

                // Each case orders by one column, descending when orderByDesc is true. An
                // unmatched value applies no ordering, so the database decides the row order
                // within the page.
                switch (orderBy)
                {
                    case ClaimsOrderBy.PracticeName:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.PracticeName) : query.OrderBy(u => u.PracticeName);
                        break;
                    case ClaimsOrderBy.RenderingProvider:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.RenderingProvider) : query.OrderBy(u => u.RenderingProvider);
                        break;
                    case ClaimsOrderBy.PatientName:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.PatientName) : query.OrderBy(u => u.PatientName);
                        break;
                    case ClaimsOrderBy.ResponsiblePayer:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.ResponsiblePayer) : query.OrderBy(u => u.ResponsiblePayer);
                        break;
                    case ClaimsOrderBy.DateOfService:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.DateOfService) : query.OrderBy(u => u.DateOfService);
                        break;
                    case ClaimsOrderBy.ChargeId:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.ChargeID) : query.OrderBy(u => u.ChargeID);
                        break;
                    case ClaimsOrderBy.CreatedDate:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.CreatedDate) : query.OrderBy(u => u.CreatedDate);
                        break;
                    case ClaimsOrderBy.AgingBucket:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.AgingBucket) : query.OrderBy(u => u.AgingBucket);
                        break;
                    case ClaimsOrderBy.ChargeAmount:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.ChargeAmount) : query.OrderBy(u => u.ChargeAmount);
                        break;
                    case ClaimsOrderBy.MER:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.MER) : query.OrderBy(u => u.MER);
                        break;
                    case ClaimsOrderBy.TotalPayment:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.TotalPayment) : query.OrderBy(u => u.TotalPayment);
                        break;
                    case ClaimsOrderBy.InsuranceBalance:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.InsuranceBalance) : query.OrderBy(u => u.InsuranceBalance);
                        break;
                    case ClaimsOrderBy.PayerType:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.PayerType) : query.OrderBy(u => u.PayerType);
                        break;
                    case ClaimsOrderBy.AssignedMember:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.AssignedMember) : query.OrderBy(u => u.AssignedMember);
                        break;
                    // Status and reason sort by the name of the related configuration record, not
                    // by a column on the claim.
                    case ClaimsOrderBy.ClaimStatus:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.ClaimConfigurationStatus.Name) : query.OrderBy(u => u.ClaimConfigurationStatus.Name);
                        break;
                    case ClaimsOrderBy.ReasonInAR:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.ClaimConfigurationReason.Name) : query.OrderBy(u => u.ClaimConfigurationReason.Name);
                        break;
                    case ClaimsOrderBy.CreatedBy:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.CreatedBy) : query.OrderBy(u => u.CreatedBy);
                        break;
                    case ClaimsOrderBy.UpdatedBy:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.UpdatedBy) : query.OrderBy(u => u.UpdatedBy);
                        break;
                    case ClaimsOrderBy.CreatedAt:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.CreatedAt) : query.OrderBy(u => u.CreatedAt);
                        break;
                    case ClaimsOrderBy.UpdatedAt:
                        query = orderByDesc is true ? query.OrderByDescending(u => u.UpdatedAt) : query.OrderBy(u => u.UpdatedAt);
                        break;
                    default:
                        query = query;
                        break;
                }

                // Paging runs in the database against the fully filtered and ordered query.
                var Claims = await query.ToSearchPageAsync(searchRequest);

                // An empty page is reported as not found rather than as an empty success.
                if (Claims == null || !Claims.Data.Any())
                {
                    return ApiResult.ResponseNotFound("No Claims Found!");
                }

                // For the one module whose id is fixed here, the fetched page is split in memory
                // by the source argument. Arbitration keeps claims whose id appears among that
                // module's imported claims; any other source, null included, keeps the rest. This
                // runs after paging, so a page can hold fewer rows than requested while the paging
                // totals still describe the unsplit query.
                if (appModuleId == Guid.Parse("C8B24B21-4116-48D7-AFA6-9E9E086A78B7"))
                {
                    var arbitrationImportedIds = _context.ImportedClaims.Where(c => c.AppModuleId == appModuleId).Select(c => c.ImportedClaimId).ToList();

                    if (source == ArbitrationClaimsEnum.Arbitration)
                        Claims.Data = Claims.Data.Where(c => arbitrationImportedIds.Contains(c.Id));
                    else
                        Claims.Data = Claims.Data.Where(c => !arbitrationImportedIds.Contains(c.Id));
                }

                // The filtered page is materialised once so that the emptiness check and the loop
                // see the same rows; a page emptied by the module split is also reported as not
                // found.
                var claims = Claims.Data.ToList();
                if (!claims.Any())
                {
                    return ApiResult.ResponseNotFound("No Claims Found!");
                }

                // The user and name variables live outside the loop and are cleared at its end, so
                // a claim without assignments never inherits the previous claim's member name.
                var res = new List<AllClaims>();
                var claimUser1 = new User();
                var assignedMemberName = string.Empty;

                foreach (var claim in claims)
                {
                    // The member shown is the user on the most recent assignment by CreatedAt.
                    // Their FullName is used unless it equals the empty string, in which case
                    // Username.UniqueName is used.
                    if (claim.ClaimAssignments?.Count > 0)
                    {
                        claimUser1 = claim.ClaimAssignments.Count > 0 ? claim.ClaimAssignments.OrderByDescending(p => p.CreatedAt).FirstOrDefault().AssignedUser : null;
                        assignedMemberName = claimUser1.FullName != string.Empty ? claimUser1.FullName : claimUser1.Username.UniqueName;

                    }
                    // Status and reason names fall back to empty strings when the related record
                    // is absent. The assigned member stays blank whenever unidentified claims are
                    // being shown.
                    res.Add(new AllClaims
                    {
                        Id = claim.Id,
                        ClaimID = claim.ClaimID,
                        AgingBucket = claim.AgingBucket,
                        AssignedMember = !isShowingUnIdentifiedClaims ? assignedMemberName : string.Empty,
                        ChargeAmount = claim.ChargeAmount,
                        ChargeId = claim.ChargeID,
                        ClaimStatus = claim.ClaimConfigurationStatus?.Name ?? string.Empty,
                        CreatedAt = claim.CreatedAt,
                        CreatedBy = claim.CreatedBy,
                        CreatedDate = claim.CreatedDate,
                        DateOfService = claim.DateOfService,
                        InsuranceBalance = claim.InsuranceBalance,
                        MER = claim.MER,
                        PatientName = claim.PatientName,
                        PayerType = claim.PayerType,
                        PracticeName = claim.PracticeName,
                        ReasonInAR = claim.ClaimConfigurationReason?.Name ?? string.Empty,
                        RenderingProvider = claim.RenderingProvider,
                        ResponsiblePayer = claim.ResponsiblePayer,
                        ServiceType = claim.ServiceType,
                        Status = claim.Status,
                        StatusCode = claim.StatusCode,
                        TotalPayment = claim.TotalPayment,
                        UpdatedAt = claim.UpdatedAt,
                        UpdatedBy = claim.UpdatedBy,
                        IsDeleted = claim.IsDeleted,
                    });

                    // Clearing here is what keeps the name from carrying over to the next claim.
                    assignedMemberName = string.Empty;
                    claimUser1 = null;
                }

                // The counts come back as rows keyed by a status name; the response below picks
                // each one out by a case-insensitive match on that name.
                var tabbedCounts = await GetTabbedClaimsCounts(currentUser, null, appModuleId, isDivisionOneModule, isDivisionTwoModule, true, "");

                // Only the newest import-history entry for the module is read. With no history the
                // default value of the count is returned.
                var lastImportedClaimsCount = await _context.ClaimImportedHistory
                    .Where(c => c.AppModuleId == appModuleId)
                    .AsNoTracking()
                    .OrderByDescending(c => c.CreatedAt)
                    .Select(c => c.ImportedClaimsCount)
                    .FirstOrDefaultAsync();

                // TotalClaims is the AllClaims count minus the CompletedClaims count, so 120 total
                // with 20 completed gives 100. ResolvedClaims, ClaimsByAgingBucket and
                // ResolutionRate are fixed at zero. OutstandingARAmount sums TotalPayment over the
                // whole filtered query rather than the current page, and the in-memory module
                // split is not applied to it.
                var data = new AllClaimsResponse
                {
                    Claims = res.ToList(),
                    AssignedClaims = tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "assignedclaims").Count,
                    PendingClaims = tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "PendingClaims".ToLower()).Count,
                    CompletedClaims = tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "CompletedClaims".ToLower()).Count,
                    ResolvedClaims = 0,
                    TotalClaims = tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "AllClaims".ToLower()).Count
                        - tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "CompletedClaims".ToLower()).Count,
                    WorkedClaims = tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "WorkedClaims".ToLower()).Count,
                    ClaimsByAgingBucket = 0,
                    OutstandingARAmount = await query.SumAsync(c => c.TotalPayment),
                    ResolutionRate = 0,
                    LastImportedClaims = lastImportedClaimsCount,

                    TotalClaimsKPI = tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "TotalClaimsKPI".ToLower()).Count,
                    ImportedClaimsKPI= tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "ImportedClaimsKPI".ToLower()).Count,
                    AssignedClaimsKPI = tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "AssignedClaimsKPI".ToLower()).Count,
                    PendingClaimsKPI = tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "PendingClaimsKPI".ToLower()).Count,
                    WorkedClaimsKPI = tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "WorkedClaimsKPI".ToLower()).Count,
                    CompletedClaimsKPI= tabbedCounts.FirstOrDefault(p => p.Status.ToLower() == "CompletedClaimsKPI".ToLower()).Count,
                };

                // Paging metadata comes from the fetched page, while its Data is replaced by the
                // combined claims-and-counts object.
                var response = Claims.MapToSearchPageResponse();
                response.Data = data;

                return ApiResult.ResponseSuccess(response);

                #endregion
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred because it usually carries the
                // database error, and the outer message is used when there is none.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
