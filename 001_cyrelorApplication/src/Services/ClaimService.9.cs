using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Payloads;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Application.Responses.EMCSResponse;
using cyrelor.Application.Utils;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.AppModuleConfigurationAggregate;
using cyrelor.Domain.Entities.AppModuleConfigurationAggregate.ApprovalManagement;
using cyrelor.Domain.Entities.AppModuleConfigurationAggregate.Dispute;
using cyrelor.Domain.Entities.AppModuleConfigurationAggregate.EMCS;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.EhrAggregate;
using cyrelor.Domain.Entities.GroupAggregate;
using cyrelor.Domain.Entities.NotificationAggregate;
using cyrelor.Domain.Entities.PayerAggregate;
using cyrelor.Domain.Entities.RecognitionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Payload.ExternalPayload;
using cyrelor.Shared.Result;
using System.Linq.Expressions;
using static cyrelor.Application.Services.EMCContractService;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetLitigationClaimsByFilter(LitigationStatusEnum status, SearchPageRequest<ClaimSearchOptions> request)
        {
            try
            {
                var searchPage = request.MapToSearchPage();

                // Build the filter based on status

                var userInfo = _currentUser.GetCurrentUser();
                // The tenant filter rejects a user id that exists only under another tenant, so a
                // session from a different tenant is treated as signed out.
                var user = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

                if (user == null)
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                // Every status, including unknown values, maps to the identity filter, so the tab
                // does not change which claims are returned.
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
                // TryParse uses the current culture, so "03/04/2024" means March 4 under en-US and
                // April 3 under en-GB. When the term does not parse, the fallback is
                // DateTime.MinValue.Date. A CreatedAt or UpdatedAt search then matches only rows
                // stamped with that minimum date.
                var createdAt = DateTime.TryParse(request.SearchTerm, out var dateForCreated) ? dateForCreated.Date : DateTime.MinValue.Date;
                var updatedAt = DateTime.TryParse(request.SearchTerm, out var dateForUpdated) ? dateForUpdated.Date : DateTime.MinValue.Date;
                // Date options compare calendar days only, using the parsed values above.
                // Status_reason searches the Status column, the same as Status.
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
                    ClaimSearchOptions.UpdatedAt => q => q.Where(t => t.UpdatedAt.Date == updatedAt),
                    _ => (q => q)
                };

                // Litigation claims are those with ClaimType "2". The status switch above maps
                // every value to the identity, so status never narrows this query. FilterBy and
                // SearchTerm are applied inside ToSearchPageAsync.
                var result = await _context.Claims.FilterByTenant(_tenantProvider).AsQueryable().Where(c=>c.ClaimType== "2").ApplyDynamicFilter(filter).ToSearchPageAsync(searchPage, filterCriteria);

                // An empty page returns NotFound rather than an empty success. This also happens
                // when the page number is beyond the last page.
                if (result == null || !result.Data.Any())
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseNotFound("No claims Found!");
                }

                var clt = new List<LitigationClaim>();

                // Only the current page's rows are copied, so the list never exceeds the page
                // size.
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



                // Summary counts are always returned as 0 for this queue; only Claims carries
                // data.
                var result1 = new LitigationClaimResponse()
                {
                    Claims = clt.ToList(),
                    AssignedClaims = 0,
                    PendingClaims = 0,
                    ResolvedClaims = 0,
                    TotalClaims = 0
                };
                // This keeps the paging metadata from the search page. Data is then replaced with
                // the queue-specific wrapper, so callers get the typed claims and not raw Claim
                // entities.
                var clm = result.MapToSearchPageResponse<Claim, ClaimSearchOptions>();
                clm.Data = result1;
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseSuccess(clm);
            }
            catch (Exception ex)
            {
                // The inner exception message is preferred when present, because EF Core usually
                // wraps the database error in an outer exception.
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
        public async Task<ApiResult<ICollection<ClientIntervention>>> GetClientInterventionClaims(int interventionClaimStatus)
        {

            // Only the first matching intervention is returned, wrapped in a one-element
            // collection. More matches are dropped, and no match yields NotFound.
            var result = await _context.ClientInterventions.FilterByTenant(_tenantProvider).Where(x => x.Status == interventionClaimStatus).FirstOrDefaultAsync();

            if (result == null)
            {
                return ApiResult<ICollection<ClientIntervention>>.ResponseNotFound();
            }

            return ApiResult<ICollection<ClientIntervention>>.ResponseSuccess([result]);
        }
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetClientInterventionClaimsByFilter(ClientInterventionStatusEnum status, SearchPageRequest<ClaimSearchOptions> request)
        {
            try
            {
                var userInfo1 = _currentUser.GetCurrentUser();
                // The user must exist under the current tenant before any claims are read;
                // otherwise the result is Unauthorized.
                var user = await _context.Users.Where(query => query.Id == userInfo1.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync(); if (user == null)
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                var searchPage = request.MapToSearchPage();

                var userInfo = _currentUser.GetCurrentUser();
                var filter = BuildFilterByProviderType(userInfo);
                // Same culture-dependent parse as the other listings. An unparsable term falls
                // back to DateTime.MinValue.Date.
                var createdAt = DateTime.TryParse(request.SearchTerm, out var dateForCreated) ? dateForCreated.Date : DateTime.MinValue.Date;
                var updatedAt = DateTime.TryParse(request.SearchTerm, out var dateForUpdated) ? dateForUpdated.Date : DateTime.MinValue.Date;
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

              
                // Client intervention claims are those with ClaimType "1". The provider-type
                // filter built above is not applied to this query.
                var result = await _context.Claims.FilterByTenant(_tenantProvider).AsQueryable().Where(c => c.ClaimType == "1").ToSearchPageAsync(searchPage, filterCriteria);

                // An empty page, including one past the end, yields NotFound instead of an empty
                // list.
                if (result == null || !result.Data.Any())
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseNotFound("No claims Found!");
                }


                var clt = new List<ClientInterventionClaims>();

                foreach (Claim x in result.Data.ToList())
                {
                    // Only ClaimId, AssignedTo, ClaimType, ProviderName and ClaimStatus come from
                    // the claim. The remaining fields are fixed values for every row, so IsOverdue
                    // is always true.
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



                // Counts are always 0 here; only Claims carries data.
                var result1 = new ClientInterventionResponse()
                {
                    Claims = clt.ToList(),

                    AssignedClaims = 0,
                    PendingClaims = 0,
                    ResolvedClaims = 0,
                    TotalClaims = 0
                };
                // Paging metadata comes from the search page; Data is swapped for the wrapper.
                var clm = result.MapToSearchPageResponse<Claim, ClaimSearchOptions>();
                clm.Data = result1;
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseSuccess(clm);
            }
            catch (Exception ex)
            {
                // The inner exception message is preferred when present.
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }

        public async Task<ApiResult<ICollection<ApprovalClaim>>> GetApprovalClaims(int approvalClaimStatus)
        {

            // Only the first matching approval record is returned as a single-element collection;
            // no match yields NotFound.
            var result = await _context.ApprovalActivateClaims.FilterByTenant(_tenantProvider).Where(x => x.Status == approvalClaimStatus).FirstOrDefaultAsync();

            if (result == null)
            {
                return ApiResult<ICollection<ApprovalClaim>>.ResponseNotFound();
            }
            return ApiResult<ICollection<ApprovalClaim>>.ResponseSuccess([result]);
        }
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetApprovalClaimsByFilter(ApprovalManagementStatusEnum status, SearchPageRequest<ClaimSearchOptions> request)
        {
            try
            {
                var userInfo1 = _currentUser.GetCurrentUser();
                // The user must exist under the current tenant before any claims are read;
                // otherwise the result is Unauthorized.
                var user = await _context.Users.Where(query => query.Id == userInfo1.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync(); if (user == null)
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
                }

                var searchPage = request.MapToSearchPage();

                var userInfo = _currentUser.GetCurrentUser();
                var filter = BuildFilterByProviderType(userInfo);
                // Same culture-dependent parse as the other listings. An unparsable term falls
                // back to DateTime.MinValue.Date.
                var createdAt = DateTime.TryParse(request.SearchTerm, out var dateForCreated) ? dateForCreated.Date : DateTime.MinValue.Date;
                var updatedAt = DateTime.TryParse(request.SearchTerm, out var dateForUpdated) ? dateForUpdated.Date : DateTime.MinValue.Date;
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

                // The approval queue takes every claim type except the litigation ("2") and client
                // intervention ("1") codes.
                var result = await _context.Claims.FilterByTenant(_tenantProvider).AsQueryable().Where(c=>c.ClaimType != "1" && c.ClaimType != "2").ToSearchPageAsync(searchPage, filterCriteria);

                // An empty page, including one past the end, yields NotFound instead of an empty
                // list.
                if (result == null || !result.Data.Any())
                {
                    return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseNotFound("No claims Found!");
                }

                var clt = new List<ApprovalClaim>();

                foreach (Claim x in result.Data.ToList())
                {
                    // Only ClaimId, AssignedTo, ClaimType, ProviderName and Status come from the
                    // claim. The rest are fixed values for every row.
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



                // Counts are always 0 here; only Claims carries data.
                var result1 = new ApprovalClaimResponse()
                {
                    Claims = clt.ToList(),
                    
                    AssignedClaims = 0,
                    PendingClaims = 0,
                    ResolvedClaims = 0,
                    TotalClaims = 0
                };
                // Paging metadata comes from the search page; Data is swapped for the wrapper.
                var clm = result.MapToSearchPageResponse<Claim, ClaimSearchOptions>();
                clm.Data = result1;
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseSuccess(clm);
            }
            catch (Exception ex)
            {
                // The inner exception message is preferred when present.
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetFilteredDynamicClaims(
            Guid appModuleId,
            Guid payerTypeId,
            TabbedClaimSearchOptions tabbedClaimSearchOption,
            SearchPageRequest<ClaimSearchOptions> request,
            ArbitrationClaimsEnum? source,
            ClaimsOrderBy orderBy,
            bool orderByDesc = true)
        {
            var searchPage = request.MapToSearchPage();

            var payerName = await _context.Payers.Where(e => e.Id == payerTypeId).Select(e => e.Name).FirstOrDefaultAsync();

            // This filter is applied before ordering and paging. Tabs outside the five status tabs
            // leave the query unchanged.
            Func<IQueryable<Claim>, IQueryable<Claim>> filter = (query) =>
            {
                // Define a function to get claims filtered by status based on StatusCodeTabOption
                IQueryable<Claim> GetClaimsByStatus(StatusCodeTabOption statusCode)
                {
                    // The status code mapping for each tab lives in FilterByStatus; this filter
                    // only picks which option to use.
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
            var userInfo = _currentUser.GetCurrentUser();
            // Role is loaded with the user; a missing user ends the request below.
            var user = await _context.Users.FilterByTenant(_tenantProvider).Where(query => query.Id == userInfo.Id).Include(e => e.Role).FirstOrDefaultAsync();

            var createdAt = DateTime.TryParse(request.SearchTerm, out var dateForCreated) ? dateForCreated.Date : DateTime.MinValue.Date;
            var updatedAt = DateTime.TryParse(request.SearchTerm, out var dateForUpdated) ? dateForUpdated.Date : DateTime.MinValue.Date;

            // Unlike the other listings, a missing user here returns NotFound instead of
            // Unauthorized.
            if(user is null)
            {
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseNotFound("User must be signed in");
            }


            // Filter order is tenant, app module, payer type, then the tab's status filter, then
            // ordering, then paging, so the page size and total apply to the fully narrowed set.
            // The identity criteria passed to ToSearchPageAsync mean FilterBy and SearchTerm never
            // narrow this list.
            var result = await _context.Claims.FilterByTenant(_tenantProvider).AsQueryable().FilterByAppModule(appModuleId).FilterByPayerType(payerTypeId)
                .ApplyDynamicFilter(filter).OrderByDynamic(orderBy, orderByDesc).ToSearchPageAsync(searchPage, q => q);

            // An empty page yields NotFound, so the summary counts are never computed for it.
            if (result == null || !result.Data.Any())
            {
                return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseNotFound("No claims Found!");
            }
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
            var claimCount = 0;
            var pendingCount = 0;
            var resolvedCount = 0;
            switch(tabbedClaimSearchOption)
            {

                case TabbedClaimSearchOptions.PayerOfAppLineItems:
                 
                    // Every Count here is a separate synchronous round trip over the same tenant,
                    // status 0, module and payer query. The three counts in each case are built
                    // identically, so they always hold the same number, and they ignore the tab's
                    // status filter and the search term.
                    claimCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    pendingCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    resolvedCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    break;
                case TabbedClaimSearchOptions.PracticeAppLineItems:
                  
                    claimCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    pendingCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    ;
                    resolvedCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    break;
                case TabbedClaimSearchOptions.BatchLineItems:
                   
                    claimCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                       .FilterByPayerType(payerTypeId).Count();
                    pendingCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    resolvedCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    break;
                case TabbedClaimSearchOptions.ClaimLineItems:
                    claimCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    pendingCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    resolvedCount = _context.Claims.FilterByTenant(_tenantProvider).FilterByStatus(0).FilterByAppModule(appModuleId)
                        .FilterByPayerType(payerTypeId).Count();
                    break;

                    default:
                    // Only the four line-item tabs are handled here; any other tab value throws.
                    // This sits outside any try block, so the exception reaches the caller instead
                    // of becoming an error result. It also fires for the status tabs
                    // (PendingItems, AwaitingAction and so on), after the page query has already
                    // run.
                    throw new ArgumentException($"{nameof(tabbedClaimSearchOption)} {tabbedClaimSearchOption} not found");
            }

            var result1 = new ClaimDynamicResponse()
            {
                DisplayColumns = _context.DisplayColumns.Where(e => e.AppModuleId == appModuleId && e.PayerId == payerTypeId).AsQueryable(),
                Claims = clt.ToList()
            };
            // Paging metadata comes from the search page; Data is replaced by the claims and
            // display columns.
            var clm = result.MapToSearchPageResponse<Claim, ClaimSearchOptions>();
            clm.Data = result1;
            return ApiResult<SearchPageResponse<ClaimSearchOptions>>.ResponseSuccess(clm);

        }

    }
}
