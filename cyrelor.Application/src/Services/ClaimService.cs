/*
 * Lists the current user's claims in the current tenant as one page of rows. Each method builds a
 * default search-page request, narrows the query to the tenant and to claims the user created,
 * loads each claim's assignments with their users, and pages the result. It then turns each claim
 * into a flat row whose AssignedMember comes from a pending assignment. The rows go into a summary
 * object that replaces the page's Data. Any exception becomes a server-error result rather than
 * being thrown.
 */
using AutoMapper;
using AutoMapper.Internal;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Infrastructure.Services;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System.Linq.Expressions;

namespace cyrelor.Application.Services;

public partial class ClaimService : IClaimService, IAppService
{
    private readonly IDateTimeService _dateTimeService;
    private readonly IHashService _hashService;
    private readonly ITokenClaimsService _tokenClaimsService;
    private readonly ICurrentUserProvider _currentUser;
    private readonly DatabaseContext _context;
    private readonly IConfiguration _configuration;
    private readonly IFileStorageService _fileStorage;
    private readonly IClaimRepository _claimRepository;
    private readonly IClaimAssignmentRepository _IClaimAssignmentRepository;
    private readonly ITenantProvider _tenantProvider;
    private readonly IVisibilityLevelService _visibilityLevelService;
    /// <summary>
    /// Stores the injected services; the methods shown read only the current-user provider, the
    /// database context and the tenant provider.
    /// </summary>
    public ClaimService(ITokenClaimsService tokenClaimsService,
                         IHashService hashService,
                         IDateTimeService dateTimeService,
                         ICurrentUserProvider currentUser,
                         DatabaseContext context,
                         IConfiguration configuration,
                         IFileStorageService fileStorage,
                         IClaimRepository iClaimRepository,
                         IClaimAssignmentRepository claimAssignmentRepository,
                         ITenantProvider tenantProvider,
                         IVisibilityLevelService visibilityLevelService)
    {
        _tokenClaimsService = tokenClaimsService;
        _hashService = hashService;
        _dateTimeService = dateTimeService;
        _currentUser = currentUser;
        _context = context;
        _configuration = configuration;
        _fileStorage = fileStorage;
        _claimRepository = iClaimRepository;
        _IClaimAssignmentRepository = claimAssignmentRepository;
        _tenantProvider = tenantProvider;
        _visibilityLevelService = visibilityLevelService;
    }

    /// <summary>
    /// Takes no paging input, so page size and sort order come entirely from the defaults of a new
    /// SearchPageRequest.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<AllClaimsSearchOptions>>> GetAllClaims()
    {
        try
        {
            var defaultRequest = new SearchPageRequest<AllClaimsSearchOptions>();

            // cfg carries the request's paging settings into ToSearchPageAsync and must come from
            // the same request used to build the response later.
            var cfg = defaultRequest.MapToSearchPage<Claim, AllClaimsSearchOptions>();

            var currentUser = _currentUser.GetCurrentUser();
            var userId = currentUser.Id;
            // The tenant filter runs first and the creator filter second, so rows must match both.
            // The Include and ThenInclude load the assignments and their users so the projection
            // below can read assigned user names.
            var claims = await _context.Claims
                                               .FilterByTenant(_tenantProvider)
                                               .Where(c => c.CreatedBy == userId)
                                               .Include(c => c.ClaimAssignments).ThenInclude(x => x.AssignedUser)
                                               .ToSearchPageAsync(cfg);

            // A null page or an empty Data both return not-found instead of success with an empty
            // list, so a page with no rows is reported as not found.
            if (claims == null || !claims.Data.Any())
                return ApiResult.ResponseNotFound("No Claims Found!");
            List<Claim> entities = claims.Data.ToList();

            if (!entities.Any())
                return ApiResult.ResponseNotFound("No Claims Found!");

            var claimComparer = entities.Count();

            ICollection<AllClaims> allClaims = new List<AllClaims>();

            foreach (var claim in entities)
            {
                // Copies the claim's fields one by one. AssignedMember takes the first assignment
                // in collection order whose status is "pending" in any letter case, whose
                // AppModuleId equals the claim's, and that is not deleted. For example, with a
                // resolved assignment, a deleted pending one, and a pending one in the claim's
                // module, the third one's user name is used. If no assignment matches or its user
                // is missing, the result is an empty string.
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

            // TotalClaims counts the rows in claims.Data, the page just read, and not every
            // matching claim in the database.
            var claimDetails = new AllClaimsResponse()
            {
                Claims = allClaims.ToList(),
                AssignedClaims = 0,
                PendingClaims = 0,
                ResolvedClaims = 0,
                TotalClaims = claims.Data.Count(),
            };


            // Page metadata is mapped from the paged result first. Data is then overwritten with
            // the summary object, so callers get the projected rows and not the raw entities.
            var response = claims.MapToSearchPageResponse<Claim, AllClaimsSearchOptions>();
            response.Data = claimDetails;

            return ApiResult.ResponseSuccess(response);
        }
        catch (Exception ex)
        {
            // Prefers the inner exception's message, which often holds the underlying database
            // error when a data-access exception wraps it. Only one level of nesting is read.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }


    /// <summary>
    /// Takes the same path as GetAllClaims, except that a status-chosen function is applied to the
    /// query before paging.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<CommercialClaimsSearchOptions>>> GetCommercialClaims(CommercialStatusEnum status)
    {
        try
        {
            var defaultRequest = new SearchPageRequest<CommercialClaimsSearchOptions>();

            var cfg = defaultRequest.MapToSearchPage<Claim, CommercialClaimsSearchOptions>();

            var currentUser = _currentUser.GetCurrentUser();
            var userId = currentUser.Id;
            // Maps the status to a function from query to query. The discard arm covers any value
            // not listed, so the switch always yields a function.
            Func<IQueryable<Claim>, IQueryable<Claim>> Filter = status switch
            {
                // by Open UnResolved
                CommercialStatusEnum.OpenUnresolved => (q) =>
                {
                    return q;
                },
                // by Open Resolved
                CommercialStatusEnum.OpenResolved => (q) =>
                {
                    return q;
                },

                // by Denied UnResolved
                CommercialStatusEnum.DeniedUnresolved => (q) =>
                {
                    return q;
                },
                // by Denied Resolved
                CommercialStatusEnum.DeniedResolved => (q) =>
                {
                    return q;
                },

                // by Partial Paid
                CommercialStatusEnum.PartialPaid => (q) =>
                {
                    return q;
                },

                _ => (q) =>
                {
                    return q;
                }
            };

            // ApplyDynamicFilter runs after the tenant, creator and include steps and before
            // ToSearchPageAsync. Anything the chosen function adds therefore narrows the rows
            // before the page is cut.
            var claims = await _context.Claims
                                               .FilterByTenant(_tenantProvider)
                                               .Where(c => c.CreatedBy == userId)
                                               .Include(c => c.ClaimAssignments).ThenInclude(x => x.AssignedUser)
                                               .ApplyDynamicFilter(Filter)
                                               .ToSearchPageAsync(cfg);

            // As in GetAllClaims, a missing or empty page returns not-found.
            if (claims == null || !claims.Data.Any())
                return ApiResult.ResponseNotFound("No Claims Found!");
            List<Claim> entities = claims.Data.ToList();

            if (!entities.Any())
                return ApiResult.ResponseNotFound("No Claims Found!");

            var claimComparer = entities.Count();

            ICollection<CommercialClaims> allClaims = new List<CommercialClaims>();

            foreach (var claim in entities)
            {
                // Builds the same row shape as GetAllClaims. AssignedMember uses the same rule:
                // the first non-deleted, case-insensitively pending assignment in the claim's
                // module, or an empty string.
                allClaims.Add(new CommercialClaims()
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

            var claimDetails = new CommercialClaimsResponse()
            {
                Claims = allClaims.ToList(),
                AssignedClaims = 0,
                PendingClaims = 0,
                ResolvedClaims = 0,
                TotalClaims = 0,
            };


            // The page metadata comes from the filtered, paged result, and Data is replaced with
            // the commercial summary.
            var response = claims.MapToSearchPageResponse<Claim, CommercialClaimsSearchOptions>();
            response.Data = claimDetails;

            return ApiResult.ResponseSuccess(response);
        }
        catch (Exception ex)
        {
            // Same error handling as GetAllClaims: the inner message if present, otherwise the
            // exception's own message.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
}
