/*
 * Builds a paged list of claims for approval screens, limited to the current tenant and the
 * caller's role. GetApprovalClaims reads the caller from _currentUser and checks that this user
 * exists in the current tenant. It then loads claims together with their assignments and assigned
 * users: non-admins get only Self-Pay claims that hold a pending assignment to them, while admins
 * get every claim in the tenant. The page returned by ToSearchPageAsync is turned into
 * ApprovalClaim rows, wrapped in an ApprovalClaimResponse and placed into the search page response
 * next to the paging metadata. Exceptions become ApiResult server errors instead of propagating.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using OpenAI_API.Chat;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        /// <summary>
        /// Returns unauthorized, not found, success or server error, all as an ApiResult, so
        /// callers never receive a thrown exception from this method.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<ClaimSearchOptions>>> GetApprovalClaims(
            SearchPageRequest<ClaimSearchOptions> request,
            ApprovalManagementStatusEnum status)
        {
            try
            {
                // The mapped query holds the paging and search settings, and ToSearchPageAsync
                // uses it further down.
                var query = request.MapToSearchPage<Claim, ClaimSearchOptions>();

                var userInfo = _currentUser.GetCurrentUser();

                // The lookup is scoped by tenant, so a user id that belongs to another tenant
                // yields null and leads to the unauthorized response below.
                var currentUser = await _context.Users.Where(x => x.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
                if (currentUser is null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");


                Func<IQueryable<Claim>, IQueryable<Claim>> filter = status switch
                {
                    ApprovalManagementStatusEnum.Prebilling => q => q,
                    ApprovalManagementStatusEnum.Requested => q => q,
                    ApprovalManagementStatusEnum.Reported => q => q,
                    ApprovalManagementStatusEnum.Completed => q => q,
                    _ => q => q
                };

                DateTime createdAt = DateTime.TryParse(request.SearchTerm, out DateTime result) ? result : DateTime.MinValue;
                DateTime updatedAt = DateTime.TryParse(request.SearchTerm, out DateTime result1) ? result1 : DateTime.MinValue;
                createdAt = createdAt.Date;
                updatedAt = updatedAt.Date;
                Func<IQueryable<Claim>, IQueryable<Claim>> extraSearchBy = request.FilterBy switch
                {
                    ClaimSearchOptions.Prebilling => q => q,
                    ClaimSearchOptions.ClaimId => q => q,
                    ClaimSearchOptions.MER => q => q,
                    ClaimSearchOptions.PhysicianName => q => q,
                    ClaimSearchOptions.PayerType => q => q,
                    ClaimSearchOptions.DateOfService => q => q,
                    ClaimSearchOptions.PayerName => q => q,
                    ClaimSearchOptions.ProviderName => q => q,
                    ClaimSearchOptions.Speciality => q => q,
                    ClaimSearchOptions.Codes => q => q,
                    ClaimSearchOptions.CreatedAt => q => q,
                    ClaimSearchOptions.Age => q => q,
                    ClaimSearchOptions.ChargeAmount => q => q,
                    ClaimSearchOptions.InsuranceBalance => q => q,
                    ClaimSearchOptions.StatusCode => q => q,
                    ClaimSearchOptions.Status => q => q,
                    ClaimSearchOptions.PatientInsuranceFWD => q => q,
                    ClaimSearchOptions.TransactionAmount => q => q,
                    ClaimSearchOptions.VisitComplete => q => q,
                    ClaimSearchOptions.TransactionComplete => q => q,
                    ClaimSearchOptions.SentToPatient => q => q,
                    ClaimSearchOptions.Id => q => q,
                    ClaimSearchOptions.Batch => q => q,
                    _ => q => q
                };
                
                // The two Include calls load each claim's assignments and their assigned users in
                // the same query, which lets the loop below read AssignedUser.FullName.
                var data = await _context.Claims
                    .Include(clm => clm.ClaimAssignments)
                        .ThenInclude(p => p.AssignedUser)
                    .Where(x => (x.PayerType == "Self-Pay" && userInfo.RoleName.ToLower() != "admin" && x.ClaimAssignments.Any(x => x.Status.ToLower() == "pending" && x.AssignedUserId == userInfo.Id)) // Non-admin users see pending Self-Pay claims assigned to them
                        || userInfo.RoleName.ToLower() == "admin") // Admins see all records
                    .FilterByTenant(_tenantProvider)
                    .AsQueryable()
                    .ApplyDynamicFilter(filter)
                    .ToSearchPageAsync(query, extraSearchBy);

                // A page with no rows returns not found instead of an empty success. For example,
                // asking for page 5 when only 3 pages exist gives not found.
                if (data is null || !data.Data.Any())
                    return ApiResult.ResponseNotFound("No claims Found!");

                var approvalClaims = new List<ApprovalClaim>();
                foreach (var claim in data.Data.ToList())
                {
                    approvalClaims.Add(new ApprovalClaim
                    {
                        AgingBucket = claim.AgingBucket,
                        AssignedMember = claim.ClaimAssignments.Where(x => x.Status.ToLower() == "pending" && x.AppModuleId == claim.AppModuleId && !x.IsDeleted).FirstOrDefault()?.AssignedUser?.FullName ?? string.Empty,
                        ChargeAmount = claim.ChargeAmount,
                        ClaimID = claim.ClaimID,
                        CreatedAt = claim.CreatedAt,
                        CreatedBy = claim.CreatedBy,
                        CreatedDate = claim.CreatedDate,
                        DateOfService = claim.DateOfService,
                        Id = claim.Id,
                        InsuranceBalance = claim.InsuranceBalance,
                        MER = claim.MER,
                        PayerType = claim.PayerType,
                        PracticeName = claim.PracticeName,
                        ServiceType = claim.ServiceType,
                        Status = claim.Status,
                        StatusCode = claim.StatusCode,
                        TotalPayment = claim.TotalPayment,
                        UpdatedAt = claim.UpdatedAt,
                        UpdatedBy = claim.UpdatedBy,
                        IsDeleted = claim.IsDeleted
                    });
                }

                var approvalClaimResponse = new ApprovalClaimResponse
                {
                    Claims = approvalClaims.ToList(),
                    Requested = 0,
                    Reported = 0,
                    Completed = 0,
                    TotalClaims = data.TotalCount
                };

                // The paging metadata comes from the mapped page. Its Data is then replaced with
                // the approval response.
                var searchPageResponse = data.MapToSearchPageResponse<Claim, ClaimSearchOptions>();
                searchPageResponse.Data = approvalClaimResponse;
                return ApiResult.ResponseSuccess(searchPageResponse);
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message, for example a database error wrapped by
                // Entity Framework, and falls back to the outer message.
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
