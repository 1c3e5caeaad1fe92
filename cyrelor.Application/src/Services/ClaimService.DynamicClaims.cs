/*
 * Returns one page of claims for a module and tab, reshaped into flat rows plus tab counts and KPI
 * totals. GetDynamicClaims resolves the caller within the tenant, turns the search term into a
 * per-field predicate and asks the visibility service for the caller's level on the tab.
 * DynamicClaimsQuery then builds the base query from the tenant, visibility, module division, tab
 * and payer-type rules. The caller adds the search predicate and optional sort, pages the result
 * and maps each claim with the name of its most recent assignee. Tab counts come from
 * GetTabbedClaimsCounts, and any exception becomes a server error carrying the inner message when
 * there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using CsvHelper;
using MediatR;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.RolePermission;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using cyrelor.Shared.Utility;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// Because payerTypeId is a non-nullable Guid here, the null "every payer type" case in
        /// DynamicClaimsQuery is never reached from this method, so the payer-type filter is always
        /// applied. The source argument only matters for the one module whose id DynamicClaimsQuery
        /// checks. When orderBy is None, the query is paged without an added sort.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetDynamicClaims(
            SearchPageRequest<ClaimSearchOptions> request, Guid appModuleId, Guid payerTypeId,
            TabbedClaimSearchOptions tabbedClaimSearchOption, ArbitrationClaimsEnum? source, OrderByEnums.ClaimsOrderBy orderBy, bool orderByDesc)
        {
            try
            {
                // Carries the request's paging settings into ToSearchPageAsync below.
                var client = request.MapToSearchPage<Claim, ClaimSearchOptions>();

                var userInfo = _currentUser.GetCurrentUser();

                // Role is loaded because its name and id drive the admin and supervisor checks
                // further down, both here and in DynamicClaimsQuery.
                var user = await _context.Users.Include(u => u.Role).Where(query => query.Id == userInfo.Id)
                    .FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

                // A valid user of another tenant is filtered out above and lands here as well.
                if (user is null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                var userId = userInfo.Id;

                // The widest possible range, so a date predicate matches every row unless a range
                // is parsed from the term.
                var EndDateObject = DateTime.MaxValue;
                var StartDateObject = DateTime.MinValue;

                // The term is parsed as a date range only for these four filters, and AgingBucket
                // is the only one of them that reads the dates. The other three compare amounts
                // instead.
                if (request.FilterBy is ClaimSearchOptions.ChargeAmount or ClaimSearchOptions.AgingBucket
                    or ClaimSearchOptions.TotalAmount or ClaimSearchOptions.MedicalExpenseRatio)
                {
                    var parsedDateRange = IAppService.ParseDateRange(request.SearchTerm);
                    StartDateObject = parsedDateRange.StartDate;
                    EndDateObject = parsedDateRange.EndDate;
                }
                else
                {
                    StartDateObject = DateTime.MinValue;
                    EndDateObject = DateTime.MaxValue;
                }

                // An amount term is one number, matched exactly, or two separated by a comma: a
                // range with both ends included, e.g. "100,200".
                var amounts = (request.SearchTerm ?? "").Split(',');
                // A term that fails to parse leaves minAmount at 0. For example, "abc" gives a
                // range of 0 to 0, which matches only zero amounts.
                decimal.TryParse(amounts[0], out var minAmount);
                // Worked cases: "100,200" gives 100 to 200. "100" and "100,abc" both give 100 to
                // 100. Any part after the second is ignored.
                var maxAmount = amounts.Length > 1 && decimal.TryParse(amounts[1], out var parsedMax) ? parsedMax : minAmount;

                // Each text filter lowercases both sides, so "smith" matches "SMITH". The lambdas
                // capture the request, dates and amounts and run only when ApplyDynamicFilter
                // applies them. CreatorName matches against Users' FullName without lowercasing,
                // so case handling there follows the database. LastRemarkDate compares the newest
                // remark date to the range; a claim with no remarks yields a null maximum, the
                // comparison is false, and the claim is excluded. An unknown FilterBy leaves the
                // query unchanged.
                Func<IQueryable<Claim>, IQueryable<Claim>> predicate = request.FilterBy switch
                {
                    ClaimSearchOptions.ChargeId => (IQueryable<Claim> q) => q.Where(c => c.ChargeID.ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.ClaimId => q => q.Where(c => c.ClaimID.ToString().ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.PracticeName => q => q.Where(c => c.PracticeName.ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.RenderingProvider => q => q.Where(c => c.RenderingProvider.ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.PatientName => q => q.Where(c => c.PatientName.ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.AgingBucket => q => q.Where(c => c.CreatedDate >= StartDateObject && c.CreatedDate <= EndDateObject),
                    ClaimSearchOptions.ChargeAmount => q => q.Where(c => c.ChargeAmount >= minAmount
                    && c.ChargeAmount <= maxAmount),
                    ClaimSearchOptions.AssignedMember => q => q.Where(c => c.AssignedMember.ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.PayerType => q => q.Where(c => c.PayerType.ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.ResponsiblePayer => q => q.Where(c => c.ResponsiblePayer.ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.TotalAmount => q => q.Where(c => c.TotalPayment >= minAmount
                    && c.TotalPayment <= maxAmount),
                    ClaimSearchOptions.MedicalExpenseRatio => q => q.Where(c => c.MER >= minAmount
                    && c.MER <= maxAmount),
                    ClaimSearchOptions.InsuranceBalance => q => q.Where(c => c.InsuranceBalance.ToString().ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.ClaimConfigurationStatus => q => q.Where(c => c.ClaimConfigurationStatus.Name.ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.ClaimConfigurationReason => q => q.Where(c => c.ClaimConfigurationReason!.Name.ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.CreatedBy => q => q.Where(c => c.CreatedBy.ToString().ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.CreatedAt => q => q.Where(c => c.CreatedAt.ToString().ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.UpdatedBy => q => q.Where(c => c.UpdatedBy.ToString().ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.UpdatedAt => q => q.Where(c => c.UpdatedAt.ToString().ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.TransferredDepartment => q => q.Where(c => c.TransferredDepartment!.Title.ToLower().Contains(request.SearchTerm.ToLower())),
                    ClaimSearchOptions.FollowUpDate => q => q.Where(c => c.ClaimFollowUpAssignment!.FollowUpDate >= StartDateObject && c.ClaimFollowUpAssignment.FollowUpDate <= EndDateObject),
                    ClaimSearchOptions.CreatorName => q => q.Where(c => _context.Users.Any(u => u.Id == c.CreatedBy && u.FullName.Contains(request.SearchTerm))),
                    ClaimSearchOptions.LastRemarkDate => q => q.Where(c => c.Remarks.Max(r => (DateTime?)r.CreatedAt) >= StartDateObject && c.Remarks.Max(r => (DateTime?)r.CreatedAt) <= EndDateObject),
                    _ => q => q
                };

                // The tab becomes a label string that keys the visibility lookup and is also
                // passed to GetTabbedClaimsCounts. Any tab not listed maps to an empty string.
                var visibilityLevelPredicate = tabbedClaimSearchOption switch
                {
                    TabbedClaimSearchOptions.AllClaims => "All Claims",
                    TabbedClaimSearchOptions.AssignedClaims => "Assigned Claims",
                    TabbedClaimSearchOptions.PendingAssignments => "Pending Assignments",
                    TabbedClaimSearchOptions.ReAssignedClaims => "Re-Assigned Claims",
                    TabbedClaimSearchOptions.PendingApproval => "Pending Approval",
                    TabbedClaimSearchOptions.WorkedClaims => "Worked Claims",
                    TabbedClaimSearchOptions.PendingClaims => "Pending Claims",
                    TabbedClaimSearchOptions.CompletedClaims => "Completed Claims",
                    TabbedClaimSearchOptions.TransferredDepartment => "Transferred Department",
                    TabbedClaimSearchOptions.ClientIntervention => "Client Intervention",
                    TabbedClaimSearchOptions.DeclinedClaims => "Declined Claims",
                    TabbedClaimSearchOptions.UnIdentifiedClaim => "UnIdentified Claims",
                    _ => ""
                };

                //Implement role base access denied
                var visibilityLevel = await _visibilityLevelService.GetVisibilityAsync(userId, visibilityLevelPredicate, appModuleId);

                // The base query already carries the tenant, visibility, tab, module and
                // payer-type filters. Nothing has been executed yet.
                var query = await DynamicClaimsQuery(user, userInfo, visibilityLevel, appModuleId, payerTypeId, tabbedClaimSearchOption, source);
                // This flag and the next one are computed only to pass to GetTabbedClaimsCounts.
                // DynamicClaimsQuery works them out again on its own.
                var isImportedClaims = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.ImportedClaim;
                var isPersonalPlaceClaims = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.PersonalPlace;
                // These are the approval-management rows of this module whose supervisor role is
                // the caller's role. Here they decide only IsSupervisor.
                var pendingApprovalSupervisor = await _context.ApprovalManagements.FilterByTenant(_tenantProvider)
                    .Where(p => p.AppModuleId == appModuleId && p.SupervisorRoleId == user.Role.Id).ToListAsync();

                // The search predicate is applied after the tab filters, so a search narrows the
                // current tab and never widens it.
                query = query.ApplyDynamicFilter(predicate);

                if (orderBy != OrderByEnums.ClaimsOrderBy.None)
                {
                    // Each case sorts on one column in the direction that orderByDesc gives. An
                    // unlisted value leaves the query unsorted.
                    query = orderBy switch
                    {
                        OrderByEnums.ClaimsOrderBy.PracticeName =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.PracticeName)
                                : query.OrderBy(u => u.PracticeName),
                        OrderByEnums.ClaimsOrderBy.RenderingProvider =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.RenderingProvider)
                                : query.OrderBy(u => u.RenderingProvider),
                        OrderByEnums.ClaimsOrderBy.PatientName =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.PatientName)
                                : query.OrderBy(u => u.PatientName),
                        OrderByEnums.ClaimsOrderBy.ResponsiblePayer =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.ResponsiblePayer)
                                : query.OrderBy(u => u.ResponsiblePayer),
                        OrderByEnums.ClaimsOrderBy.DateOfService =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.DateOfService)
                                : query.OrderBy(u => u.DateOfService),
                        OrderByEnums.ClaimsOrderBy.ChargesId =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.ChargeID)
                                : query.OrderBy(u => u.ChargeID),
                        OrderByEnums.ClaimsOrderBy.CreatedDate =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.CreatedDate)
                                : query.OrderBy(u => u.CreatedDate),
                        OrderByEnums.ClaimsOrderBy.AgingBucket =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.AgingBucket)
                                : query.OrderBy(u => u.AgingBucket),
                        OrderByEnums.ClaimsOrderBy.ChargeAmount =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.ChargeAmount)
                                : query.OrderBy(u => u.ChargeAmount),
                        OrderByEnums.ClaimsOrderBy.MedicalExpenseRatio =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.MER)
                                : query.OrderBy(u => u.MER),
                        OrderByEnums.ClaimsOrderBy.TotalPayment =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.TotalPayment)
                                : query.OrderBy(u => u.TotalPayment),
                        OrderByEnums.ClaimsOrderBy.InsuranceBalance =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.InsuranceBalance)
                                : query.OrderBy(u => u.InsuranceBalance),
                        OrderByEnums.ClaimsOrderBy.PayerType =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.PayerType)
                                : query.OrderBy(u => u.PayerType),
                        OrderByEnums.ClaimsOrderBy.AssignedMember =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.AssignedMember)
                                : query.OrderBy(u => u.AssignedMember),
                        OrderByEnums.ClaimsOrderBy.ClaimConfigurationStatus =>
                            orderByDesc ?
                            query.OrderByDescending(u => u.ClaimConfigurationStatus.Name) :
                            query.OrderBy(u => u.ClaimConfigurationStatus.Name),
                        OrderByEnums.ClaimsOrderBy.ClaimConfigurationReason =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.ClaimConfigurationReason.Name)
                                : query.OrderBy(u => u.ClaimConfigurationReason.Name),
                        OrderByEnums.ClaimsOrderBy.CreatedBy =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.CreatedBy)
                                : query.OrderBy(u => u.CreatedBy),
                        OrderByEnums.ClaimsOrderBy.UpdatedBy =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.UpdatedBy)
                                : query.OrderBy(u => u.UpdatedBy),
                        OrderByEnums.ClaimsOrderBy.CreatedAt =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.CreatedAt)
                                : query.OrderBy(u => u.CreatedAt),
                        OrderByEnums.ClaimsOrderBy.UpdatedAt =>
                            orderByDesc
                                ? query.OrderByDescending(u => u.UpdatedAt)
                                : query.OrderBy(u => u.UpdatedAt),
                        _ => query
                    };
                }

                // Only the claims of the requested page are loaded. Everything after this works on
                // that page in memory.
                var searchPage = await query.ToSearchPageAsync(client);
                var claimsList = new List<DynamicClaims>();

                // Whenever a page has more than one row, it is re-sorted in memory by
                // ChargeAmount, highest first. The requested orderBy therefore decides which
                // claims fall on which page, but not their order within it. For example, with
                // PatientName ascending, page 1 holds the first names alphabetically, shown from
                // largest charge to smallest.
                var claims = searchPage.Data.Count() > 1 ?
                    searchPage.Data.OrderByDescending(claim => claim.ChargeAmount).ToList() : searchPage.Data.ToList();

                //user for code below
                var claimUser = new User();
                // The name is cleared after every claim, so a claim with no assignments gets an
                // empty AssignedMember instead of the previous claim's assignee.
                var claimUserName = string.Empty;

                foreach (var claim in claims)
                {
                    if (claim.ClaimAssignments.Count > 0)
                    {
                        // The newest assignment by CreatedAt gives the assignee. If the assignee's
                        // FullName is an empty string, the unique username is used instead.
                        claimUser = claim.ClaimAssignments.Count > 0 ? claim.ClaimAssignments.OrderByDescending(p => p.CreatedAt).FirstOrDefault()?.AssignedUser! : null;
                        claimUserName = claimUser.FullName != string.Empty ? claimUser.FullName : claimUser.Username.UniqueName;
                    }

                    // A missing status, reason or department becomes an empty string rather than
                    // null in the row.
                    claimsList.Add(new DynamicClaims()
                    {
                        AgingBucket = claim.AgingBucket,
                        AssignedMember = claimUserName,
                        ChargeAmount = claim.ChargeAmount,
                        ChargeId = claim.ChargeID,
                        ClaimID = claim.ClaimID,
                        ClaimStatus = claim.ClaimConfigurationStatus?.Name ?? string.Empty,
                        CreatedAt = claim.CreatedAt,
                        CreatedBy = claim.CreatedBy,
                        CreatedDate = claim.CreatedDate,
                        DateOfService = claim.DateOfService,
                        Id = claim.Id,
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
                        TransferredDepartment = claim.TransferredDepartment?.Title ?? string.Empty
                    });

                    //set to null to avoid causing conflicts to use the same variable
                    claimUser = null;
                    claimUserName = string.Empty;
                }

                // This call receives neither the search request nor the sort, only the user,
                // module, payer type and tab label.
                var tabbedClaimsCounts = await GetTabbedClaimsCounts(userInfo, payerTypeId, appModuleId,
                    isPersonalPlaceClaims, isImportedClaims, false, visibilityLevelPredicate);

                bool isSupervisor = false;
                // Admin is recognised by role name without regard to case. Anyone else counts as a
                // supervisor when at least one approval row above names their role.
                if (user.Role.Name.ToLower() == "admin")
                {
                    isSupervisor = true;
                }
                else { isSupervisor = pendingApprovalSupervisor.Count > 0; }

                // Counts are looked up by comparing each entry's Status, lowercased, against tab
                // names or fixed KPI names. TotalClaims subtracts the completed count from the
                // all-claims count; for example, 120 all and 20 completed give 100.
                // LastImportedClaims repeats the all-claims count, and ResolvedClaims is always 0.
                var result = new DynamicClaimsResponse
                {
                    Claims = claimsList.ToList(),
                    TotalClaims = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == nameof(TabbedClaimSearchOptions.AllClaims).ToLower()).Count -
                    tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == nameof(TabbedClaimSearchOptions.CompletedClaims).ToLower()).Count,
                    AssignedClaims = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == TabbedClaimSearchOptions.AssignedClaims.ToString().ToLower()).Count,
                    CompletedClaims = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == nameof(TabbedClaimSearchOptions.CompletedClaims).ToLower()).Count,
                    TabbedClaimCount = tabbedClaimsCounts,
                    TabbedClaimsUserType = await GetTabbedClaimUserType(appModuleId, tabbedClaimSearchOption, userInfo),
                    PendingClaims = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == nameof(TabbedClaimSearchOptions.PendingClaims).ToLower()).Count,
                    ResolvedClaims = 0,
                    LastImportedClaims = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == nameof(TabbedClaimSearchOptions.AllClaims).ToLower()).Count,
                    WorkedClaims = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == nameof(TabbedClaimSearchOptions.WorkedClaims).ToLower()).Count,
                    IsSupervisor = isSupervisor,
                    TotalClaimsKPI = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == "TotalClaimsKPI".ToLower()).Count,
                    ImportedClaimsKPI = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == "ImportedClaimsKPI".ToLower()).Count,
                    AssignedClaimsKPI = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == "AssignedClaimsKPI".ToLower()).Count,
                    PendingClaimsKPI = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == "PendingClaimsKPI".ToLower()).Count,
                    WorkedClaimsKPI = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == "WorkedClaimsKPI".ToLower()).Count,
                    CompletedClaimsKPI = tabbedClaimsCounts.FirstOrDefault(p => p.Status.ToLower() == "CompletedClaimsKPI".ToLower()).Count,
                };

                // The paging metadata comes from searchPage, and Data is then replaced with the
                // assembled response object.
                var response = searchPage.MapToSearchPageResponse<Claim, ClaimSearchOptions>();
                response.Data = result;

                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception db)
            {
                // EF Core wraps database errors, so the inner message is preferred when there is
                // one.
                return ApiResult.ResponseServerError(db.InnerException?.Message ?? db.Message);
            }
        }

        /// <summary>
        /// The work queue of one module, payer type (null: every payer type) and tab, as the user
        /// may see it; GetDynamicClaims pages it and GetTabbedClaimsCounts counts it. Moved from
        /// GetDynamicClaims.
        /// </summary>
        private async Task<IQueryable<Claim>> DynamicClaimsQuery(User user, CurrentUser userInfo, PermissionVisibilityLevel visibilityLevel,
            Guid appModuleId, Guid? payerTypeId, TabbedClaimSearchOptions tabbedClaimSearchOption, ArbitrationClaimsEnum? source)
        {
            // EntireData adds no filter. MemberLevelData limits non-admins to claims that have any
            // assignment to them, in any module. Every other level adds no filter.
            Func<IQueryable<Claim>, IQueryable<Claim>> visibilityFilter = visibilityLevel switch
            {
                PermissionVisibilityLevel.EntireData => q => q,
                PermissionVisibilityLevel.MemberLevelData => q =>
                {
                    Expression<Func<Claim, bool>> assignedMemberCondition =
                        c => c.ClaimAssignments.Any(p => p.AssignedUserId == userInfo.Id);

                    if (user.Role.Name.ToLower() != "admin")
                    {
                        return q.Where(assignedMemberCondition);
                    }
                    else
                    {
                        return q;
                    }
                },
                _ => q => q
            };

            // Remarks, notes, follow-up, completion, configuration, department and assignments
            // with their users are loaded together. Tenant filtering comes before the visibility
            // filter.
            var query = _context.Claims.Include(u => u.Remarks)
                    .Include(p => p.Notes).Include(clm => clm.ClaimFollowUpAssignment)
                    .Include(clm => clm.UserCompletedClaim)
                    .Include(clm => clm.ClaimConfigurationStatus).Include(clm => clm.ClaimConfigurationReason).Include(clm => clm.TransferredDepartment)
                    .Include(clm => clm.ClaimAssignments!).ThenInclude(p => p.AssignedUser)
                    .FilterByTenant(_tenantProvider).AsQueryable()
                    .ApplyDynamicFilter(visibilityFilter);

            // The module decides the division: PersonalPlace keeps "d1" claims and ImportedClaim
            // keeps "d2" claims, with case ignored. Any other module has no division filter.
            var isImportedClaims = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.ImportedClaim;
            var isPersonalPlaceClaims = CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.PersonalPlace;

            if (isPersonalPlaceClaims) query = query.Where(c => c.PracticeDivision.ToLower() == "d1");
            if (isImportedClaims) query = query.Where(c => c.PracticeDivision.ToLower() == "d2");

            // Only for this one module id, the claim ids listed in ImportedClaims for the module
            // split the results by source.
            if ((appModuleId == Guid.Parse("C8B24B21-4116-48D7-AFA6-9E9E086A78B7")))
            {
                // The ids are loaded into memory with ToList and then used as a list in the two
                // queries below.
                var arbitrationImportedIds = _context.ImportedClaims
                    .Where(c => c.AppModuleId == appModuleId)
                    .Select(c => c.ImportedClaimId)
                    .ToList();

                // Arbitration keeps only the listed claims. Any other source, null included, keeps
                // every claim that is not listed.
                if (source == ArbitrationClaimsEnum.Arbitration)
                    query = query.Where(c => arbitrationImportedIds.Contains(c.Id));
                else
                    query = query.Where(c => !arbitrationImportedIds.Contains(c.Id));
            }

            var approvalManagements = _context.ApprovalManagements.FilterByTenant(_tenantProvider);
            // This is the same supervisor lookup as in GetDynamicClaims. Here it gates the
            // PendingAssignments tab.
            var pendingApprovalSupervisor = await approvalManagements.Where(p => p.AppModuleId == appModuleId &&
            p.SupervisorRoleId == user.Role.Id).ToListAsync();

            // AllClaims and UnIdentifiedClaim have no case here, so only the module, payer-type
            // and balance filters below apply to them. Most cases let a row through when the
            // caller is admin, has EntireData visibility, or is an assignee on the claim.
            switch (tabbedClaimSearchOption)
            {
                case TabbedClaimSearchOptions.AssignedClaims:
                    // The claim needs a pending assignment that has not been sent back. The caller
                    // check can be met by any assignment on the claim, not just the pending one.
                    query = query.Where(x => x.ClaimAssignments.Any(p => p.Status.ToLower() == "pending"
                       && (p.IsSentBack == null || p.IsSentBack.Value == false))
                       && (x.ClaimAssignments.Any(p => p.AssignedUserId == userInfo.Id)
                       || visibilityLevel == PermissionVisibilityLevel.EntireData
                       || user.Role.Name.ToLower() == "admin"));
                    break;

                case TabbedClaimSearchOptions.PendingAssignments:
                    // These are claims with no assignment in this module. For a caller who is
                    // neither admin nor listed as a supervisor, the second condition is false for
                    // every row, so the tab comes back empty.
                    query = query.Where(x => !x.ClaimAssignments.Any(p => p.AppModuleId == appModuleId))
                        .Where(x => pendingApprovalSupervisor.Count > 0 || user.Role.Name.ToLower() == "admin");
                    break;

                case TabbedClaimSearchOptions.PendingApproval:

                    // These are claims owned by this module that carry a transferred department id
                    // different from the module id. This admin check reads the role name from
                    // userInfo, while most other cases read it from the loaded user.
                    query = query.Where(x => x.AppModuleId == appModuleId &&
                    x.TransferredDepartmentId != null && x.TransferredDepartmentId != appModuleId
                    && (userInfo.RoleName.ToLower() == "admin"
                       || x.ClaimAssignments.Any(p => p.AssignedUserId == userInfo.Id)
                       || visibilityLevel == PermissionVisibilityLevel.EntireData));

                    break;

                case TabbedClaimSearchOptions.ReAssignedClaims:
                    // Here the caller check sits inside the same assignment, so the sent-back
                    // assignment itself must be in this module and belong to the caller, unless
                    // the caller is admin or has EntireData visibility.
                    query = query.Where(x => x.ClaimAssignments.Any(cl => cl.IsSentBack == true &&
                       cl.AppModuleId == appModuleId &&
                       (cl.AssignedUserId == userInfo.Id
                       || visibilityLevel == PermissionVisibilityLevel.EntireData
                       || user.Role.Name.ToLower() == "admin")));
                    break;

                case TabbedClaimSearchOptions.WorkedClaims:
                    // In the CompletedClaims module, worked means a completion record flagged
                    // IsCompleted. In every other module it means assigned here but owned by a
                    // different module and transferred elsewhere.
                    if (CommonMethods.GetAppModule(appModuleId) == AppModulesEnum.CompletedClaims)
                    {
                        query = query.Where(x => x.UserCompletedClaim != null && x.UserCompletedClaim.IsCompleted == true &&
                        (user.Role.Name.ToLower() == "admin"
                        || x.ClaimAssignments.Any(p => p.AssignedUserId == userInfo.Id)
                        || visibilityLevel == PermissionVisibilityLevel.EntireData));
                    }
                    else
                    {
                        query = query.Where(x => x.ClaimAssignments.Any(p => p.AppModuleId == appModuleId) &&
                        x.TransferredDepartmentId != null && x.TransferredDepartmentId != appModuleId
                        && x.AppModuleId != appModuleId
                        && (userInfo.RoleName.ToLower() == "admin"
                        || x.ClaimAssignments.Any(p => p.AssignedUserId == userInfo.Id)
                        || visibilityLevel == PermissionVisibilityLevel.EntireData));
                    }
                    break;

                case TabbedClaimSearchOptions.PendingClaims:

                    // These are claims nobody has touched yet: no completion record, no follow-up
                    // assignment and no remarks.
                    query = query.Where(x => x.UserCompletedClaim == null &&
                    x.ClaimFollowUpAssignment == null && !x.Remarks.Any()
                    && (user.Role.Name.ToLower() == "admin"
                    || x.ClaimAssignments.Any(p => p.AssignedUserId == userInfo.Id)
                    || visibilityLevel == PermissionVisibilityLevel.EntireData));
                    break;

                case TabbedClaimSearchOptions.CompletedClaims:
                    // A claim counts as completed only when its insurance balance is exactly zero.
                    query = query.Where(x => x.InsuranceBalance == 0
                    && (user.Role.Name.ToLower() == "admin"
                    || x.ClaimAssignments.Any(p => p.AssignedUserId == userInfo.Id)
                    || visibilityLevel == PermissionVisibilityLevel.EntireData));
                    break;

                case TabbedClaimSearchOptions.TransferredDepartment:
                    // This is the same predicate as the non-completed WorkedClaims branch, so in
                    // other modules both tabs return the same rows.
                    query = query.Where(x => x.ClaimAssignments.Any(p => p.AppModuleId == appModuleId)
                        && x.TransferredDepartmentId != null && x.TransferredDepartmentId != appModuleId
                        && x.AppModuleId != appModuleId
                        && (userInfo.RoleName.ToLower() == "admin"
                        || x.ClaimAssignments.Any(p => p.AssignedUserId == userInfo.Id)
                        || visibilityLevel == PermissionVisibilityLevel.EntireData));
                    break;

                case TabbedClaimSearchOptions.ClientIntervention:
                    // This is an exact string match with no caller or role check, so any caller
                    // who can see the claim sees it on this tab.
                    query = query.Where(x => x.PayerType == "CLIENT INTERVENTION");
                    break;

                case TabbedClaimSearchOptions.DeclinedClaims:
                    // The claim needs a declined assignment that the caller declined or was
                    // assigned, unless the caller is admin or has EntireData visibility.
                    query = query.Where(c => c.ClaimAssignments.Any(ca => ca.Status.ToLower() == "Declined".ToLower() &&
                                            (ca.DeclinedByUserId == user.Id ||
                                             ca.AssignedUserId == user.Id ||
                                             user.Role.Name.ToLower() == "Admin".ToLower() ||
                                             visibilityLevel == PermissionVisibilityLevel.EntireData)));
                    break;
            }

            // A claim stays if it has an assignment in this module with a matching payer type, or
            // if it has no assignment here but its own module and payer type match. Because &&
            // binds tighter than ||, the two alternatives group as written. For WorkedClaims and
            // TransferredDepartment the tab filter already requires a different owning module, so
            // only the first alternative can hold for them.
            if (tabbedClaimSearchOption is TabbedClaimSearchOptions.AllClaims or TabbedClaimSearchOptions.WorkedClaims or
                TabbedClaimSearchOptions.TransferredDepartment)
            {
                query = query.Where(p => p.ClaimAssignments != null &&
                p.ClaimAssignments.Count > 0 && p.ClaimAssignments.Any(x => x.AppModuleId == appModuleId
                && (payerTypeId == null || x.PayerTypeId == payerTypeId))
                || (
                !p.ClaimAssignments.Any(x => x.AppModuleId == appModuleId) &&
                p.AppModuleId == appModuleId && (payerTypeId == null || p.PayerTypeId == payerTypeId)));
            }
            else
            {
                // Every other tab keeps only claims owned by this module, with the payer type
                // checked on the claim itself.
                query = query.Where(p =>
                p.AppModuleId == appModuleId && (payerTypeId == null || p.PayerTypeId == payerTypeId));
            }

            //Do not display claims with insurance balance = 0;
            if (tabbedClaimSearchOption != TabbedClaimSearchOptions.AllClaims
                && tabbedClaimSearchOption != TabbedClaimSearchOptions.CompletedClaims)
            {
                // Every tab except AllClaims and CompletedClaims drops claims whose balance is
                // zero or negative. CompletedClaims must be exempt, because it selects exactly the
                // zero-balance rows.
                query = query.Where(p => p.InsuranceBalance > 0);
            }

            // The query is returned unexecuted, so callers can still add search, sorting and
            // paging before it runs.
            return query;
        }
    }
}
