// Repeats of ClaimService members and members written against another code base, kept out of the
// build (listed in the csproj's Compile Remove): the copy that builds is named beside each. Lines
// moved here unchanged.
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services;

public partial class ClaimService : IClaimService, IAppService
{
    // From ClaimService.cs: the copy that builds is AllClaims (ClaimService.AllClaims.cs), called
    // by GetDashboardAllClaimsByFilter in ClaimService.Joins.cs; this one never sets response.Data.
    /// <summary>
    /// Lists tenant claims with no arbitration, created between startDate and endDate inclusive.
    /// Results are narrowed by the request's dynamic filter, the optional source, and the
    /// status-code and column filters below. orderByDesc defaults to true.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> GetDashboardAllClaimsByFilter(
        SearchPageRequest<AllClaimsSearchOptions> request,
        string startDate,
        string endDate,
        ArbitrationClaimsEnum? source,
        Guid appModuleId,
        ClaimsOrderBy orderBy,
        bool orderByDesc = true)
    {
        // Everything below runs inside this try, including DateTime.Parse on startDate and
        // endDate. Text that cannot be parsed throws FormatException, and the catch turns it into
        // a server error result rather than a bad request.
        try
        {
            // A null request is rejected before MapToSearchPage runs. The source branch further
            // down reads request.SearchOptions.UserId, so the request must be present.
            if (request is null)
                return ApiResult.ResponseBadRequest("No Request Found!");

            SearchPage<Claim, AllClaimsSearchOptions>? claims = null;
            // cfg is mapped once and reused. ApplyDynamicFilter and ToSearchPageAsync both take
            // it, and its Filter text later decides whether the column filter runs.
            var cfg = request.MapToSearchPage<Claim, AllClaimsSearchOptions>();

            // The query keeps only claims in the current tenant that have no ArbitrationId and
            // whose CreatedDate falls between the two bounds inclusive. Both bounds go through
            // DateOnly.FromDateTime, so any time of day in the input is dropped. An endDate
            // carrying an afternoon time therefore still includes every claim created on that day.
            // ClaimAssignments and their AssignedUser are loaded eagerly because the mapping below
            // reads assignee names from them.
            claims = await _context.Claims
                                    .FilterByTenant(_tenantProvider)
                                    .Where(x => x.ArbitrationId == null)
                                    .Where(x => x.CreatedDate >= DateOnly.FromDateTime(DateTime.Parse(startDate)) &&
                                                x.CreatedDate <= DateOnly.FromDateTime(DateTime.Parse(endDate)))
                                    .Include(c => c.ClaimAssignments).ThenInclude(x => x.AssignedUser)
                                    .ApplyDynamicFilter(cfg)
                                    .ToSearchPageAsync(cfg);
            
            // A null result and an empty result both return NotFound. No empty success page is
            // ever produced at this point.
            if (claims == null || !claims.Data.Any())
                return ApiResult.ResponseNotFound("No Claims Found!");


            // Sorting happens after ToSearchPageAsync has returned. It only reorders claims.Data,
            // the rows the query already fetched, and does not change which rows were fetched.
            switch (orderBy)
            {
                // None keeps the order that ToSearchPageAsync produced.
                case ClaimsOrderBy.None:
                    break;

                case ClaimsOrderBy.IdOrder:

                    // With orderByDesc true, which is the default, the largest Id comes first.
                    // With false, the smallest comes first.
                    if (orderByDesc)
                        claims.Data = claims.Data.OrderByDescending(c => c.Id);
                    else
                        claims.Data = claims.Data.OrderBy(c => c.Id);
                    break;

                case ClaimsOrderBy.DateOfServiceFilter:

                    // This orders by DateOfService, newest first when orderByDesc is true.
                    if (orderByDesc)
                        claims.Data = claims.Data.OrderByDescending(c => c.DateOfService);
                    else
                        claims.Data = claims.Data.OrderBy(c => c.DateOfService);
                    break;

                case ClaimsOrderBy.DenialCode:
                    // This orders by DenialCode. Equal codes keep their relative order, because
                    // LINQ's OrderBy and OrderByDescending are stable sorts.
                    if (orderByDesc)
                        claims.Data = claims.Data.OrderByDescending(c => c.DenialCode);
                    else
                        claims.Data = claims.Data.OrderBy(c => c.DenialCode);
                    break;

                // Any ClaimsOrderBy value without an arm behaves like None and leaves the data as
                // fetched.
                default:
                    break;
            }

            var cloneClaimsFromQuery = claims.Clone();  // to apply filtering to AllClaims and sometimes IsoloadAge column filtering
            var cloneClaims = claims.Clone();     // Strongly used in counting the number of claims depending on their StatusCode  

            // This step runs only when a source is given. FilterByAppModuleType then narrows the
            // fetched data using that source and the requesting user's id. ToQueryable wraps the
            // current data so the helper can return a query in its place.
            if (source.HasValue)
            {
                claims.Data = FilterByAppModuleType(source.Value, request.SearchOptions.UserId, claims.Data.ToQueryable());
            }
            // The data is copied into a list once, so the emptiness check, the Count and the
            // status query below all see the same fixed set.
            List<Claim> entities = claims.Data.ToList();

            // This is a second NotFound check. The source filter can remove every row from a page
            // that passed the first check.
            if (!entities.Any())
                return ApiResult.ResponseNotFound("No Claims Found!");

            // 1 => get all the claims only with the status code (inbox -> assigned + pending, Arbitration -> Works, Collection , CustomerService)
            var query = entities.Where(x => x.StatusCode == 500 || x.StatusCode == 501 ||
                                             x.StatusCode == 502 || x.StatusCode == 503 ||
                                             x.StatusCode == 504)
                                  .AsQueryable();


            // 2 => filter the data by any coloumn that the user seperated by comma
            if (!string.IsNullOrWhiteSpace(cfg.Filter))
            {
                // The column filter runs only when cfg.Filter has non-whitespace text. query is
                // passed by ref, so the helper can replace the query itself and the loop below
                // then enumerates the replaced one.
                ApplyFilterOnColRowEntryable(ref query, cfg);
            }

            var claimDto = claims.MapToSearchPageResponse<Claim, AllClaimsSearchOptions>();
            var claimComparer = entities.Count();

            ICollection<AllClaims> allClaims = new List<AllClaims>();

            foreach (var claim in query)
            {
                // For AssignedMember, the code takes the first assignment whose status is
                // "pending" in any letter case, belongs to the claim's own AppModuleId and is not
                // deleted. It uses that assignment's user's FullName. When there is no such
                // assignment or no loaded user, the value is an empty string instead of null.
                allClaims.Add(new AllClaims()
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
                        .Where(x => x.Status.ToLower() == "pending" && x.AppModuleId == claim.AppModuleId && !x.IsDeleted)
                                  .FirstOrDefault()?.AssignedUser?.FullName
                                  ?? string.Empty,
                    Status = claim.Status,
                    StatusCode = claim.StatusCode,
                    CreatedBy = claim.CreatedBy,
                    UpdatedBy = claim.UpdatedBy,
                    CreatedAt = claim.CreatedAt,
                    UpdatedAt = claim.UpdatedAt,
                });
            }


            // The success payload is mapped from claims. Its data is the page as sorted and, when
            // a source was given, as narrowed by that source.
            var response = claims.MapToSearchPageResponse<Claim, AllClaimsSearchOptions>();

            // When this line is reached, claims held at least one row both before and after the
            // source filter.
            return ApiResult.ResponseSuccess(response);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one, since it often carries
            // the underlying database error. Otherwise the exception's own message is used.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }

    // From ClaimService.GetLitigationClaimsByFilter.cs: the DbSet ClientInterventions holds
    // response rows with an int Status, which the model has not; the member that builds is in
    // ClaimService.Missing.cs (IClaimRepository.GetClientIntervnetionClaims).
        public async Task<ApiResult<ICollection<ClientIntervention>>> GetClientInterventionClaims(int interventionClaimStatus)
        {

            // Every matching intervention is returned, and no match yields NotFound.
            var result = await _context.ClientInterventions.FilterByTenant(_tenantProvider).Where(x => x.Status == interventionClaimStatus).ToListAsync();

            // A list that comes back empty becomes NotFound, so a success result here always holds
            // at least one intervention.
            if (result.Count == 0)
            {
                return ApiResult<ICollection<ClientIntervention>>.ResponseNotFound();
            }

            // The success result carries every tenant intervention whose Status equals the
            // requested number, in the order the database returned them.
            return ApiResult<ICollection<ClientIntervention>>.ResponseSuccess(result);
        }

    // From ClaimService.GetLitigationClaimsByFilter.cs: the copy that builds is
    // GetClientInterventionClaims(request, status) (ClaimService.GetClientInterventionClaims.cs);
    // this one fills ClientInterventionClaims fields that do not exist with literal strings.
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetClientInterventionClaimsByFilter(ClientInterventionStatusEnum status, SearchPageRequest<ClaimSearchOptions> request)
        {
            // Any exception from the user lookup, the query or the mapping is caught at the end
            // and returned as a server error.
            try
            {
                var userInfo1 = _currentUser.GetCurrentUser();
                // The current user id is checked against the Users table in this tenant. A
                // signed-in identity with no user row in the tenant is treated the same as having
                // no session.
                var user = await _context.Users.Where(query => query.Id == userInfo1.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync(); if (user == null)
                {
                    // This returns Unauthorized, not NotFound, when the user row is missing.
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                // searchPage holds the paging settings that ToSearchPageAsync uses below, together
                // with filterCriteria.
                var searchPage = request.MapToSearchPage();

                var userInfo = _currentUser.GetCurrentUser();
                var filter = BuildFilterByProviderType(userInfo);
                // The search term is parsed as a date for the CreatedAt option. Text that is not a
                // date becomes DateTime.MinValue.Date, so that option then only matches rows whose
                // CreatedAt falls on that minimum date.
                var createdAt = DateTime.TryParse(request.SearchTerm, out var dateForCreated) ? dateForCreated.Date : DateTime.MinValue.Date;
                // The same parse is used for UpdatedAt, with the same fallback to
                // DateTime.MinValue.Date.
                var updatedAt = DateTime.TryParse(request.SearchTerm, out var dateForUpdated) ? dateForUpdated.Date : DateTime.MinValue.Date;
                // Each FilterBy value maps to a function that narrows a Claim query by SearchTerm.
                // All, and any value without an arm, return the query unchanged. Status_reason
                // searches Status just as Status does. The two date options compare only the date
                // part of the timestamp.
                var filterCriteria = request.FilterBy switch
                {
                    ClaimSearchOptions.All => new Func<IQueryable<Claim>, IQueryable<Claim>>(q => q),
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
                    ClaimSearchOptions.UpdatedAt => q => q.Where(t => t.UpdatedAt.Date == updatedAt),
                    _ => new Func<IQueryable<Claim>, IQueryable<Claim>>(q => q)
                };

              
                // Only tenant claims whose ClaimType is the string "1" are listed. The approval
                // listing below excludes "1" and "2", so a claim never appears in both listings.
                var result = await _context.Claims.FilterByTenant(_tenantProvider).AsQueryable().Where(c => c.ClaimType == "1").ToSearchPageAsync(searchPage, filterCriteria);

                // A null page and an empty page both become NotFound with the same message.
                if (result == null || !result.Data.Any())
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseNotFound("No claims Found!");
                }


                // One ClientInterventionClaims row is built for each claim on the fetched page, in
                // page order.
                var clt = new List<ClientInterventionClaims>();

                foreach (Claim x in result.Data.ToList())
                {
                    // ClaimId takes the claim's Guid Id, not its ClaimID text. Every row is marked
                    // IsOverdue regardless of the claim's data.
                    clt.Add(new ClientInterventionClaims
                    {
                        ClaimId = x.Id,
                        AssignedTo = x.AssignedMember,
                        ClaimType = x.ClaimType,
                        DueDateInfo = "x.DueDateInfo",
                        InterventionType = "x.intervention_type",
                        InterventionRequestedOn = "w.RequestedOn",
                        ProviderName = x.PracticeName,
                        SubmittedOn = "w.SubmittedOn",
                        ClaimStatus = x.Status,
                        IsOverdue = true,
                    });
                }



                // The claim rows are wrapped in a ClientInterventionResponse whose four counters
                // are all set to zero.
                var result1 = new ClientInterventionResponse()
                {
                    Claims = clt.ToList(),

                    AssignedClaims = 0,
                    PendingClaims = 0,
                    ResolvedClaims = 0,
                    TotalClaims = 0
                };
                // Paging details come from the fetched page. Data is then overwritten with the
                // response wrapper instead of the mapped claims.
                var clm = result.MapToSearchPageResponse<Claim, ClaimSearchOptions>();
                clm.Data = result1;
                // When this line is reached, the page held at least one claim, so Claims is never
                // empty.
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseSuccess(clm);
            }
            catch (Exception ex)
            {
                // As in the listing above, the inner exception's message takes priority over the
                // outer one.
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }

    // From ClaimService.GetLitigationClaimsByFilter.cs: the DbSet ApprovalActivateClaims holds
    // response rows with an int Status; the member that builds is in ClaimService.Missing.cs
    // (IClaimRepository.GetApprovalClaims).
        public async Task<ApiResult<ICollection<ApprovalClaim>>> GetApprovalClaims(int approvalClaimStatus)
        {

            // FirstOrDefaultAsync returns at most one approval row, even when several in the
            // tenant carry the requested status.
            var result = await _context.ApprovalActivateClaims.FilterByTenant(_tenantProvider).Where(x => x.Status == approvalClaimStatus).FirstOrDefaultAsync();

            // When no row has the requested status, NotFound is returned instead of an empty
            // collection.
            if (result == null)
            {
                return ApiResult<ICollection<ApprovalClaim>>.ResponseNotFound();
            }
            // The single row is wrapped in a one-element collection, so a success result always
            // holds exactly one item.
            return ApiResult<ICollection<ApprovalClaim>>.ResponseSuccess([result]);
        }

    // From ClaimService.GetLitigationClaimsByFilter.cs: the copy that builds is
    // GetApprovalClaims(request, status) (ClaimService.GetApprovalClaims.cs).
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetApprovalClaimsByFilter(ApprovalManagementStatusEnum status, SearchPageRequest<ClaimSearchOptions> request)
        {
            // Any exception in the body becomes a server error result in the catch below.
            try
            {
                var userInfo1 = _currentUser.GetCurrentUser();
                // The current user must exist in this tenant's Users table. Otherwise the call
                // stops with Unauthorized.
                var user = await _context.Users.Where(query => query.Id == userInfo1.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync(); if (user == null)
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                // The page settings are mapped from the request and passed to ToSearchPageAsync
                // below.
                var searchPage = request.MapToSearchPage();

                var userInfo = _currentUser.GetCurrentUser();
                var filter = BuildFilterByProviderType(userInfo);
                // A search term that is not a date falls back to DateTime.MinValue.Date, which the
                // CreatedAt option then compares against.
                var createdAt = DateTime.TryParse(request.SearchTerm, out var dateForCreated) ? dateForCreated.Date : DateTime.MinValue.Date;
                // The same fallback applies to the UpdatedAt option.
                var updatedAt = DateTime.TryParse(request.SearchTerm, out var dateForUpdated) ? dateForUpdated.Date : DateTime.MinValue.Date;
                // The filter options match the intervention listing one for one. All, and any
                // value without an arm, leave the query untouched.
                var filterCriteria = request.FilterBy switch
                {
                    ClaimSearchOptions.All => new Func<IQueryable<Claim>, IQueryable<Claim>>(q => q),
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
                    ClaimSearchOptions.UpdatedAt => q => q.Where(t => t.UpdatedAt.Date == updatedAt),
                    _ => new Func<IQueryable<Claim>, IQueryable<Claim>>(q => q)
                };

                // This listing takes tenant claims whose ClaimType is neither "1" nor "2". That
                // keeps it apart from the intervention listing, which takes "1".
                var result = await _context.Claims.FilterByTenant(_tenantProvider).AsQueryable().Where(c=>c.ClaimType != "1" && c.ClaimType != "2").ToSearchPageAsync(searchPage, filterCriteria);

                // An empty or null page returns NotFound before any rows are built.
                if (result == null || !result.Data.Any())
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseNotFound("No claims Found!");
                }

                // One ApprovalClaim is built for each fetched claim, keeping page order.
                var clt = new List<ApprovalClaim>();

                foreach (Claim x in result.Data.ToList())
                {
                    // ClaimId takes the Guid Id. Status copies the claim's Status text, and
                    // IsOverdue is true on every row.
                    clt.Add(new ApprovalClaim
                    {
                          ClaimId= x.Id,
                          AssignedTo= x.AssignedMember,
                          ClaimType= x.ClaimType,
                          DueDateInfo= "x.DueDateInfo",
                          ProviderName= x.PracticeName,
                          RequestedOn ="w.RequestedOn",
                          Status= x.Status,
                          IsOverdue= true,
                    });
                }



                // The rows are wrapped with all four counters set to zero.
                var result1 = new ApprovalClaimResponse()
                {
                    Claims = clt.ToList(),
                    
                    AssignedClaims = 0,
                    PendingClaims = 0,
                    ResolvedClaims = 0,
                    TotalClaims = 0
                };
                // Paging details come from the fetched page, and Data is replaced by the
                // ApprovalClaimResponse wrapper.
                var clm = result.MapToSearchPageResponse<Claim, ClaimSearchOptions>();
                clm.Data = result1;
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseSuccess(clm);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when one exists.
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }

    // From ClaimService.GetLitigationClaimsByFilter.cs, written against another code base (Payers
    // by payer type, StatusCodeTabOption, FilterByStatus/FilterByAppModule/FilterByPayerType/
    // OrderByDynamic, DisplayColumns, ClaimLoad.IsChanged): the copy that builds is
    // GetDynamicClaims (ClaimService.DynamicClaims.cs).
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetFilteredDynamicClaims(
            Guid appModuleId,
            Guid payerTypeId,
            TabbedClaimSearchOptions tabbedClaimSearchOption,
            SearchPageRequest<ClaimSearchOptions> request,
            ArbitrationClaimsEnum? source,
            ClaimsOrderBy orderBy,
            bool orderByDesc = true)
        {
            // The paging settings are mapped once and passed to ToSearchPageAsync below.
            var searchPage = request.MapToSearchPage();

            var payerName = await _context.Payers.Where(e => e.Id == payerTypeId).Select(e => e.Name).FirstOrDefaultAsync();

            // filter is a function from a claim query to a narrowed query. Only the five status
            // tabs map to a StatusCodeTabOption through FilterByStatus. The line-item tabs, and
            // any other value, return the query unchanged.
            Func<IQueryable<Claim>, IQueryable<Claim>> filter = (query) =>
            {
                // Define a function to get claims filtered by status based on StatusCodeTabOption
                IQueryable<Claim> GetClaimsByStatus(StatusCodeTabOption statusCode)
                {
                    // The local function captures query from the enclosing lambda, so it always
                    // narrows the query that was passed to filter.
                    return query.FilterByStatus(statusCode);
                }

                // Filter by StatusCodeTabOption and return the result
                return tabbedClaimSearchOption switch
                {
                    //Claims Status Tabs
                    TabbedClaimSearchOptions.PendingItems => GetClaimsByStatus(StatusCodeTabOption.Pending),
                    TabbedClaimSearchOptions.AwaitingAction => GetClaimsByStatus(StatusCodeTabOption.AwaitingAction),
                    TabbedClaimSearchOptions.Rejected => GetClaimsByStatus(StatusCodeTabOption.Rejected),
                    TabbedClaimSearchOptions.Suspended => GetClaimsByStatus(StatusCodeTabOption.Suspended),
                    TabbedClaimSearchOptions.Closed => GetClaimsByStatus(StatusCodeTabOption.Closed),
                    _ => query // Return all claims if no match
                };
            };
            // Unlike the other listings, this method has no try block. Exceptions from the lookups
            // and queries below propagate to the caller.
            var userInfo = _currentUser.GetCurrentUser();
            // The user row is loaded together with its Role, within the current tenant.
            var user = await _context.Users.FilterByTenant(_tenantProvider).Where(query => query.Id == userInfo.Id).Include(e => e.Role).FirstOrDefaultAsync();

            var createdAt = DateTime.TryParse(request.SearchTerm, out var dateForCreated) ? dateForCreated.Date : DateTime.MinValue.Date;
            var updatedAt = DateTime.TryParse(request.SearchTerm, out var dateForUpdated) ? dateForUpdated.Date : DateTime.MinValue.Date;

            // A missing user returns NotFound with a sign-in message, where the other listings
            // return Unauthorized.
            if(user is null)
            {
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseNotFound("User must be signed in");
            }


            // The chain narrows by tenant, then app module, then payer type, then the tab's status
            // filter. It applies OrderByDynamic before ToSearchPageAsync, so ordering is part of
            // the query that is run. The identity function q => q adds no further criteria.
            var result = await _context.Claims.FilterByTenant(_tenantProvider).AsQueryable().FilterByAppModule(appModuleId).FilterByPayerType(payerTypeId)
                .ApplyDynamicFilter(filter).OrderByDynamic(orderBy, orderByDesc).ToSearchPageAsync(searchPage, q => q);

            // A null or empty page returns NotFound before the counts and display columns are
            // queried.
            if (result == null || !result.Data.Any())
            {
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseNotFound("No claims Found!");
            }
            // One ClaimLoad row is built for each fetched claim. The three date fields become
            // MM/dd/yyyy strings, and in that format "/" is replaced by the current culture's date
            // separator.
            var clt = new List<ClaimLoad>();

            foreach (Claim x in result.Data.ToList())
            {
                clt.Add(new ClaimLoad
                {
                    StatusCode = x.StatusCode,
                    Status = x.Status,
                    AgingBucket = x.AgingBucket,
                    AssignedMember = x.AssignedMember,
                    PracticeName = x.PracticeName,
                    ChargeAmount = x.ChargeAmount,
                    TotalPayment = x.TotalPayment,
                    DateOfService = x.DateOfService,
                    ClaimID = x.ClaimID,
                    PayerType = x.PayerType,
                    MER = x.MER,
                    InsuranceBalance = x.InsuranceBalance,
                    UpdatedAt = x.UpdatedAt.ToString("MM/dd/yyyy"),
                    CreatedAt = x.CreatedAt.ToString("MM/dd/yyyy"),
                    CreatedDate = x.CreatedDate.ToString("MM/dd/yyyy"),
                    CreatedBy = x.CreatedBy,
                    UpdatedBy = x.UpdatedBy,
                    Id = x.Id,
                    IsDeleted = x.IsDeleted,
                    IsChanged = x.IsChanged
                });
            }
            // The three counters start at zero and are set only in the switch below.
            var claimCount = 0;
            var pendingCount = 0;
            var resolvedCount = 0;
            // The tab value chooses the arm. Each count is a separate synchronous Count() query
            // against the database, so a handled tab costs three extra round trips.
            switch(tabbedClaimSearchOption)
            {

                // The payer line-item tab counts tenant claims with FilterByStatus(0) in this
                // module and payer.
                case TabbedClaimSearchOptions.PayerOfAppLineItems:
                 
                    claimCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    pendingCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    resolvedCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    break;
                // The practice line-item tab uses the same three counting queries as the payer
                // tab.
                case TabbedClaimSearchOptions.PracticeAppLineItems:
                  
                    claimCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    pendingCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    ;
                    resolvedCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    break;
                // The batch line-item tab uses the same three counting queries.
                case TabbedClaimSearchOptions.BatchLineItems:
                   
                    claimCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                       .FilterByPayerType(payerTypeId).Count();
                    pendingCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    resolvedCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    break;
                // The status tabs the filter above supports are counted as the claim line items.
                case TabbedClaimSearchOptions.PendingItems:
                case TabbedClaimSearchOptions.AwaitingAction:
                case TabbedClaimSearchOptions.Rejected:
                case TabbedClaimSearchOptions.Suspended:
                case TabbedClaimSearchOptions.Closed:
                case TabbedClaimSearchOptions.ClaimLineItems:
                    // The status tabs and the claim line-item tab share one arm and run the same
                    // counting queries as the other arms.
                    claimCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    pendingCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    resolvedCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    break;

                    default:
                    // Only the four line-item tabs and the five status tabs are handled here; any
                    // other tab value throws. This sits outside any try block, so the exception
                    // reaches the caller instead of becoming an error result.
                    throw new ArgumentException($"{nameof(tabbedClaimSearchOption)} {tabbedClaimSearchOption} not found");
            }

            // DisplayColumns is assigned a query, not a list, filtered by module and payer. It
            // runs only when something enumerates it, and _context must still be usable at that
            // point.
            var result1 = new ClaimDynamicResponse()
            {
                DisplayColumns = _context.DisplayColumns.Where(e => e.AppModuleId == appModuleId && e.PayerId == payerTypeId).AsQueryable(),
                Claims = clt.ToList()
            };
            // Paging details come from the fetched page, and Data is replaced by the
            // ClaimDynamicResponse wrapper.
            var clm = result.MapToSearchPageResponse<Claim, ClaimSearchOptions>();
            clm.Data = result1;
            return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseSuccess(clm);

        }

    // From ClaimService.ReasonsAndStatuses.cs: the copy that builds is GetClaimStatusesAsync
    // (ClaimService.GetClaimStatusesAsync.cs), with search and visibility.
    /// <summary>
    /// Lists the statuses of one module within the current tenant, ordered by the requested field
    /// and direction, and wraps them in a search-page response.
    /// </summary>
    public async Task<ApiResult<Shared.Extensions.SearchPageResponse<Shared.Enums.ClaimsStatusesSearchOptions>>> GetClaimsStatusesByFilter(Shared.Extensions.SearchPageRequest<Shared.Enums.ClaimsStatusesSearchOptions> request, Guid moduleId, GetClaimStatusOrderBy orderBy, bool orderByDesc = true)
    {
        // Any exception from either query or the mapping becomes a server error result.
        try
        {
            // The query starts from this module's statuses in the current tenant. Nothing runs
            // until ToList below.
            var result1 = _context.ClaimsConfigurationStatus.Where(c => c.AppModuleId == moduleId)
                .FilterByTenant(_tenantProvider).AsQueryable();

           
            // In the ascending branch, Name, UpdatedAt and CreatedAt sort ascending. Any other
            // value falls back to CreatedAt descending, even though ascending was requested.
            if (orderByDesc == false)
            {
                result1 = orderBy switch
                {
                    GetClaimStatusOrderBy.Name => result1.OrderBy(o => o.Name),
                    GetClaimStatusOrderBy.UpdatedAt => result1.OrderBy(o => o.UpdatedAt),               
                    GetClaimStatusOrderBy.CreatedAt => result1.OrderBy(o => o.CreatedAt),

                    _ => result1.OrderByDescending(o => o.CreatedAt)
                };
            }

            else
            {
                // In the descending branch, each named field sorts descending, and unknown values
                // also fall back to CreatedAt descending.
                result1 = orderBy switch
                {
                    GetClaimStatusOrderBy.Name => result1.OrderByDescending(o => o.Name),
                    GetClaimStatusOrderBy.UpdatedAt => result1.OrderByDescending(o => o.UpdatedAt),
                    GetClaimStatusOrderBy.CreatedAt => result1.OrderByDescending(o => o.CreatedAt),                   

                    _ => result1.OrderByDescending(o => o.CreatedAt)
                };
            }

            // ToList runs the ordered query and loads every matching status, not a single page.
            List<ClaimConfigurationStatus> list = result1.ToList();

            // A module with no statuses in the tenant returns NotFound.
            if (!list.Any())
            {
                return ApiResult.ResponseNotFound("No Statuses Found!");
            }
            int count = list.Count();
            // items is built from the full ordered list, so it keeps the sort chosen above.
            var items = new List<ClaimsStatusResponse>();

            foreach (var item in list)
            {
              

                // CreatedById and UpdateBy fall back to the default value of their type when the
                // source value is null.
                items.Add(new ClaimsStatusResponse
                {
                    Id = item.Id,
                    Status = item.Name,
                    CreatedById = item?.CreatedById ?? default,
                    IsActive = item.isActive,
                    UpdateBy = item?.UpdateById ?? default,
                    CreatedAt = item.CreatedAt,
                    UpdatedAt = item.UpdatedAt
                });
            }



            // A second query over the same module and tenant is paged by ToSearchPageAsync. It is
            // not ordered and supplies only the paging details.
            Shared.Extensions.SearchPage<ClaimConfigurationStatus, Shared.Enums.ClaimsStatusesSearchOptions>? response1 = await _context.ClaimsConfigurationStatus.Where(c => c.AppModuleId == moduleId)
                .FilterByTenant(_tenantProvider).AsQueryable().ToSearchPageAsync(request.MapToSearchPage<ClaimConfigurationStatus, Shared.Enums.ClaimsStatusesSearchOptions>());


            var response = response1.MapToSearchPageResponse();

            // Data is replaced with items, so the payload holds every status from the ordered list
            // while the paging details come from the second query.
            response.Data = items;

            return ApiResult<ApiResult>.ResponseSuccess(response);

        }
        catch (Exception e)
        {
            // The inner exception's message is preferred over the outer one.
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    // From ClaimService.DepartmentsAndResolutiveSteps.cs, body written against another code base
    // (SearchObject, PageNumber, OrderByCondition, GetPageData): the copy that builds is
    // GetAllResolutiveSteps (ClaimService.GetAllResolutiveSteps.cs).
        /// <summary>
        /// Only the Step ordering is handled. Any other enum value returns 400 even when steps
        /// exist.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ResolutiveStepSearchOptions>>> GetResolutiveStepsByFilter(SearchPageRequest<ResolutiveStepSearchOptions> request, Guid moduleId, OrderByEnums.GetResolutiveStepOrderBy orderBy, bool orderByDesc = true)
        {
            // A switch with a single case. Every other GetResolutiveStepOrderBy value skips the
            // query entirely.
            switch (orderBy)
            {
                case OrderByEnums.GetResolutiveStepOrderBy.Step:
                   // Tenant scoping here compares TenantId with the current tenant id directly,
                   // not through FilterByTenant. OrderByCondition receives the descending flag and
                   // the field named by request.SearchObject.OrderBy.
                   var steps = _context.ResolutiveSteps.Where(x => x.AppModuleId == moduleId && x.TenantId == _tenantProvider.GetCurrentTenantId()).OrderByCondition(orderByDesc, request.SearchObject.OrderBy);
                    // steps is enumerated twice: Count() gives the total of all matching steps,
                    // and GetPageData takes the page chosen by PageNumber and PageSize.
                    return ApiResult.ResponseSuccess(new SearchPageResponse<ResolutiveStepSearchOptions>(steps.Count(), steps.GetPageData(request.PageNumber, request.PageSize), request.SearchObject));
            }
            return ApiResult.ResponseBadRequest("No Resolutive Steps Found");
        }

    // From ClaimService.ClaimEditsAndPayerTypes.cs, body written against another code base
    // (Search/Sort/Page/PerPage, Apply*AndGenerateResult, User.Name): the copy that builds is
    // RetrieveClaimsNotes (ClaimService.NotesAndStatusDetails.cs).
        public async Task<ApiResult<SearchPageResponse<ClaimNotesSearchOptions>>> GetClaimNotes(SearchPageRequest<ClaimNotesSearchOptions> request, Guid claimId)
        {
            // Any exception in the body becomes a server error result.
            try
            {
                // The current user id must match a user row in this tenant. Otherwise Unauthorized
                // is returned.
                var userInfo = _currentUser.GetCurrentUser();
                var user = await _context.Users
                    .FilterByTenant(_tenantProvider)
                    .Where(query => query.Id == userInfo.Id)
                    .FirstOrDefaultAsync();
                if (user == null)
                {
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }
                // The notes are left-joined to Users on the creator id, so a note whose creator
                // has no user row is still listed. DefaultIfEmpty keeps such notes.
                var all_data = from p in _context.Notes
                               join u in _context.Users on p.CreatedById equals u.Id into g
                               from subUser in g.DefaultIfEmpty()                              
                               select new ClaimNoteDetailResponse()
                               {
                                   // ClaimId is cast from a nullable value to Guid so that it can
                                   // be compared with claimId below.
                                   ClaimId = (Guid)p.ClaimId,                               
                                   Note = p.NoteDetail,
                                   Id = p.Id,
                                   CreatedAt = p.CreatedAt,
                                   CreatedBy = subUser.Name
                               };
                // Tenant and claim filters are applied to the projected rows after the join,
                // before anything is run.
                all_data = all_data.FilterByTenant(_tenantProvider).Where(p => p.ClaimId == claimId);
                // total is counted before the search, sort and paging steps. It counts every note
                // of this claim in the tenant.
                var total = await all_data.CountAsync();

                // The steps run in a fixed order: the search column filter, then sorting, then
                // paging with total. ToListAsync runs the combined query.
                var alldataDto = await all_data
               .ApplySearchColumnsAndGenerateResult(request.Search, request.SearchOptions.Value)
               .ApplySortingAndGenerateResult(request.Sort, request.SortOption.Value)
               .ApplyPagingAndGenerateResult(request.Page, request.PerPage, total).ToListAsync();
                // HasNextPage checks whether the items up to the end of this page fall short of
                // total. With Page 2, PerPage 10 and total 25, (1 × 10) + 10 = 20 < 25, so it is
                // true. With Page 3, 30 < 25 is false.
                var result = new SearchPageResponse<ClaimNotesSearchOptions>()                                                       
                {
                    TotalCount = total,
                    Items = alldataDto,
                    HasNextPage = ((request.Page - 1) * request.PerPage) + request.PerPage < total
                };
                return ApiResult.ResponseSuccess(result);
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

    // From ClaimService.GetClaimById.cs, written against another code base (_claimNotesRepository,
    // userService): the copy that builds is RetrieveClaimsNotes
    // (ClaimService.NotesAndStatusDetails.cs).
    /// <summary>
    /// Returns one page of a claim's notes, newest first, each with an author name and local time.
    /// Any exception becomes a server error result.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<ClaimNotesSearchOptions>>> ClaimNotesSearchResult(
    SearchPageRequest<ClaimNotesSearchOptions> request,
    Guid claimId)
    {
        // Exceptions in the body, including the null dereference if the page holds no notes, are
        // passed whole to ResponseServerError.
        try
        {
            // Build the query for notes
            Func<IQueryable<Note>, IQueryable<Note>> builder = queryable => queryable
                .Where(note => note.ClaimId == claimId)
                .ByKeyword(request.QueryString)
                .OrderByDescending(note => note.CreatedAtUtc); // Ensure notes are ordered by creation date

            // Fetch search results asynchronously
            SearchPage<Note, ClaimNotesSearchOptions> searchResult = await _claimNotesRepository
                .SearchAsync(request.SearchCriteria, request.Paging, builder);

            // Calculate TAT values
            var notes = searchResult.Results.ToList();
            // tatValues holds one span per note, in the page's order. Each span is that note's
            // CreatedAtUtc minus the previous note's CreatedAtUtc.
            var tatValues = new List<TimeSpan>();

            // The notes are ordered newest first, so each later entry is older and its span is
            // zero or negative. A note at 11:30 following one at 12:00 gives minus 30 minutes.
            for (int i = 0; i < notes.Count; i++)
            {
                // The first note has no earlier note in the list, so its span is zero.
                if (i == 0)
                {
                    // TAT of the first note is 0, as there is no prior note
                    tatValues.Add(TimeSpan.Zero);
                }
                else
                {
                    // Calculate TAT as the difference with the previous note
                    TimeSpan tat = notes[i].CreatedAtUtc - notes[i - 1].CreatedAtUtc;
                    // Consecutive notes are compared only within the page, so the first note on a
                    // later page also gets zero.
                    tatValues.Add(tat);
                }
            }

            // Fetch user information
            User? user = await _context.Users
                .FilterByTenant(this._tenantProvider)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == notes.FirstOrDefault().CreatedByUserId);

            // Map notes to response objects
            var searchResponse = searchResult.Map(note => new ClaimNoteResponse
            {
                Id = note.Id,
                Message = note.Body,
                CreatedAt =userService.ConvertUtcToUserLocal(note.CreatedAtUtc) ,
                UserOrTeam = user?.Name ?? "",
                NoteType = note.NoteType,
            });

            // Transform the SearchPageResponse if needed
            var response = searchResponse.Transform(request.SearchCriteria);

            // Return the success response
            return ApiResult.ResponseSuccess(response);
        }
        catch (Exception ex)
        {
            // Handle exceptions and return an error response
            return ApiResult.ResponseServerError(exception: ex);
        }
    }

    // From ClaimService.AllClaims.cs (the searchFilter switch): arms written against another
    // code base (Claim.MPIN, Imprest, ChequeDate, DepositDate, BillingProviderReportDate, ClaimNote,
    // AssociationType, EncounterProviderLastName, PatientAccountNumber); those options search
    // nothing there now.
                AllClaimsSearchOptions.PatientAccountNumber => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.PatientAccountNumber, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.AssociationType => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.AssociationType, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.Cpt => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.MPIN, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.EncounterProviderName => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.EncounterProviderLastName, "%" + request.SearchTerm + "%")),
                AllClaimsSearchOptions.PaidAmountReportDate => q => q.Where(x => x.IsDeleted == false && (x.ChequeDate == dateSearchTerm || x.DepositDate == dateSearchTerm)),
                AllClaimsSearchOptions.SupportingStatus => q => q.Where(x => x.IsDeleted == false && (x.Imprest != null && x.Imprest.Status.Contains(request.SearchTerm))),
                AllClaimsSearchOptions.BillingProviderReportDate => q => q.Where(x => x.IsDeleted == false && x.BillingProviderReportDate == dateSearchTerm),
                AllClaimsSearchOptions.GeneralNotes => q => q.Where(x => x.IsDeleted == false && EF.Functions.Like(x.ClaimNote, "%" + request.SearchTerm + "%")),

    // From ClaimService.GetClientInterventionClaims.cs (the filter switch): arms written
    // against another code base (PracticeName, AgingBucket and AssignedMember as value objects,
    // Claim.Services with procedure codes, a nullable SearchTerm); those options search nothing
    // there now.
                    ClaimSearchOptions.DatesOfService => (IQueryable<Claim> q) => q.Where(x => x.DateOfService.Date == request.SearchTerm.GetValueOrDefault()),
                    ClaimSearchOptions.FacilityName => (IQueryable<Claim> q) => q.Where(x => x.PracticeName.Value == request.SearchTerm),
                    ClaimSearchOptions.AgingStatus => (IQueryable<Claim> q) => q.Where(x => x.AgingBucket.Value == request.SearchTerm),
                    ClaimSearchOptions.AgingDays => (IQueryable<Claim> q) => q.Where(x => x.AgingBucket.Value == request.SearchTerm),
                    ClaimSearchOptions.AssignedUser => (IQueryable<Claim> q) => q.Where(x => x.AssignedMember.Value == request.SearchTerm),
                    ClaimSearchOptions.CPTAssigned => (IQueryable<Claim> q) => q.Where(x => x.Services.Any(s => s.ProcedureCode.Code.Contains(request.SearchTerm!, StringComparison.OrdinalIgnoreCase) || s.ProcedureCode.Code == request.SearchTerm)),
}
