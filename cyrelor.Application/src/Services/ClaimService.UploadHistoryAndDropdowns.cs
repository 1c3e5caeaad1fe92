/*
 * Serves claim upload history, claim details and dropdown lists for one tenant. Most methods first
 * confirm that the current user exists among the tenant-filtered users. They then read through the
 * database context or the claim repository, map the rows to response objects and wrap them in
 * ApiResult. The current user, tenant provider, context and repository are fields that all the
 * methods share. Any exception becomes a server-error result carrying the inner exception's
 * message when there is one, otherwise the outer message.
 */
using System.Globalization;
using CsvHelper;
using MediatR;
using Microsoft.EntityFrameworkCore;
using cyrelor.Shared.Result;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
namespace cyrelor.Application.Services
{
    public partial class ClaimService : IClaimService, IAppService
    {
        #region Controllers Methods


        /// <summary>
        /// Returns one page of the claims assigned to userId on the day given by assignedDate.
        /// Completed limits the page to completed claims and All keeps every assignment. With any
        /// other tab value no query runs and the caller gets not found. Unlike the methods below,
        /// it does not check the current user against the tenant's users before querying.
        /// </summary>
        public async Task<ApiResult<SearchPageResponse<AssignedClaimsByUserDetailSearchOptions>>> GetFileUploadHistoryByAssignedClaims(Guid userId, string assignedDate, TabbedClaimSearchOptions searchoptions, SearchPageRequest<AssignedClaimsByUserDetailSearchOptions> request)
        {
            try
            {
                // The request becomes the search page that ToSearchPageAsync uses together with
                // the filters delegate below.
                var searchPage = request.MapToSearchPage<AssignedClaimByUserDetailDto, AssignedClaimsByUserDetailSearchOptions>();
                var userInfo = _currentUser.GetCurrentUser();
                // The day assignedDate names (yyyy-MM-dd); text of another form matches no day.
                DateTime? assignedDay = DateTime.TryParseExact(assignedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;

                // Applied to the projected DTO query, so it matches the DTO's fields rather than
                // the entity's. FilterBy picks one column, which must contain SearchTerm as a
                // substring. For example, Practice with "North" keeps rows whose PracticeName
                // contains "North". ClaimId is compared as its text form, so a fragment of an id
                // matches. Any other FilterBy value leaves the query unchanged.
                Func<IQueryable<AssignedClaimByUserDetailDto>, IQueryable<AssignedClaimByUserDetailDto>> filters = q =>
                {
                    return request.FilterBy switch
                    {
                        AssignedClaimsByUserDetailSearchOptions.ClaimId => q.Where(r => r.ClaimId.ToString().Contains(request.SearchTerm)),
                        AssignedClaimsByUserDetailSearchOptions.ResponsiblePayer => q.Where(r => r.ResponsiblePayer.Contains(request.SearchTerm)),
                        AssignedClaimsByUserDetailSearchOptions.RenderProvider => q.Where(r => r.RenderingProvider.Contains(request.SearchTerm)),
                        AssignedClaimsByUserDetailSearchOptions.Practice => q.Where(r => r.PracticeName.Contains(request.SearchTerm)),
                        _ => q
                    };
                };

                SearchPage<AssignedClaimByUserDetailDto, AssignedClaimsByUserDetailSearchOptions> page = null;

                // A completed assignment needs the claim's UserCompletedClaim to have IsCompleted
                // true and a ClaimId equal to that claim's own Id. It must also belong to the
                // current tenant, the given user and the given day.
                if (searchoptions == TabbedClaimSearchOptions.Completed)
                {
                    page = await _context.ClaimAssignments
                       .Include(clm => clm.Claim)
                       .Include(clm => clm.Claim.UserCompletedClaim)
                       .Where(ic => ic.TenantId == _tenantProvider.GetCurrentTenantId() && ic.AssignedUser.Id == userId && ic.Claim.UserCompletedClaim.IsCompleted == true &&
                                    ic.Claim.UserCompletedClaim.ClaimId == ic.Claim.Id && ic.CreatedAt.Date == assignedDay)
                       .Select(g => new AssignedClaimByUserDetailDto
                       {
                           ClaimId = g.ClaimId,
                           PatientName = g.Claim.PatientName,
                           PracticeName = g.Claim.PracticeName,
                           RenderingProvider = g.Claim.RenderingProvider,
                           ResponsiblePayer = g.Claim.ResponsiblePayer
                       })
                       .AsQueryable()
                       .ToSearchPageAsync(searchPage, filters);

                }
                else if (searchoptions == TabbedClaimSearchOptions.All)
                {
                    // Applies the same tenant, user and day conditions as the completed branch,
                    // but with no completion condition.
                    page = await _context.ClaimAssignments
                        .Where(ic => ic.TenantId == _tenantProvider.GetCurrentTenantId() && ic.AssignedUser.Id == userId &&
                                     ic.CreatedAt.Date == assignedDay)
                        .Select(g => new AssignedClaimByUserDetailDto
                        {
                            ClaimId = g.ClaimId,
                            PatientName = g.Claim.PatientName,
                            PracticeName = g.Claim.PracticeName,
                            RenderingProvider = g.Claim.RenderingProvider,
                            ResponsiblePayer = g.Claim.ResponsiblePayer
                        })
                        .AsQueryable()
                        .ToSearchPageAsync(searchPage, filters);
                }


                // Both an unmatched tab (page still null) and a page with no rows give not found
                // rather than an empty success.
                if (page is null || !page.Data.Any())
                    return ApiResult.ResponseNotFound("Assigned Claims not Found!");

                var res = page.Data.ToList();
                var count = res.Count();

                var responsePageResponse = new List<AssignedClaimsByUserDetailResponse>();

                // item.ClaimId.Value throws if the DTO's ClaimId is null; the catch below then
                // turns that into a server error.
                foreach (var item in res)
                {
                    responsePageResponse.Add(new AssignedClaimsByUserDetailResponse
                    {
                        ClaimId = item.ClaimId.Value,
                        PatientName = item.PatientName,
                        PracticeName = item.PracticeName,
                        RenderingProvider = item.RenderingProvider,
                        ResponsiblePayer = item.ResponsiblePayer,
                    });
                }

                // The response keeps the page's paging details, and its Data is then replaced with
                // the response objects built above.
                var response = page.MapToSearchPageResponse();

                response.Data = responsePageResponse;
                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception e)
            {
                // The inner exception's message is preferred because it usually holds the
                // underlying cause, such as a database error.
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }
        /// <summary>
        /// Deletes one upload history record and its claims within appModuleId. The checks run in
        /// order: an empty id gives bad request, a current user missing from the tenant gives
        /// unauthorized, and only then does the repository delete.
        /// </summary>
        public async Task<ApiResult> DeleteFileUploadHistoryAndAllClaims(Guid id, Guid appModuleId)
        {
            try
            {
                if (id == Guid.Empty)
                {
                    return ApiResult.ResponseBadRequest("Please provide a valid id for claim history to delete");
                }

                var userInfo = _currentUser.GetCurrentUser();

                // The current user's id is looked up only within the current tenant, so a user
                // from another tenant counts as no session.
                var isValidUser = await _context.Users
                  .Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider)
                  .FirstOrDefaultAsync();

                if (isValidUser == null)
                {
                    return ApiResult.ResponseUnauthorized(
                     "There is no active user session found. Please log in to continue.");
                }

                // The repository gives the number of rows it removed; none means nothing was
                // deleted.
                var isDeleted = await _claimRepository.DeleteFileUploadHistoryAndAllClaims(id, appModuleId);

                // A count of zero gives bad request rather than not found, whether the id was
                // unknown or nothing matched the module.
                if (isDeleted == 0)
                {
                    return ApiResult.ResponseBadRequest("Unable to delete claims.");
                }

                return ApiResult.ResponseSuccess("Deleted file upload history and all of its claims.");
            }
            catch (Exception ex)
            {
                return ApiResult.ResponseServerError($"{ex.InnerException?.Message ?? ex.Message}");
            }
        }
        /// <summary>
        /// Returns the display values for one claim. An empty id gives bad request, a current user
        /// missing from the tenant gives unauthorized, and an unknown claim gives not found.
        /// </summary>
        public async Task<ApiResult<ClaimDetailsResponse>> GetClaimDetails(Guid claimId)
        {
            try
            {
                if (Guid.Empty.Equals(claimId))
                {
                    return ApiResult<ClaimDetailsResponse>.ResponseBadRequest("Please provide a valid Guid for Claim!");
                }

                var userInfo = _currentUser.GetCurrentUser();

                var isValidUser = await _context.Users
                    .Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider)
                    .FirstOrDefaultAsync();

                if (isValidUser == null)
                {
                    return ApiResult<ClaimDetailsResponse>.ResponseUnauthorized(
                       "There is no active user session found. Please log in to continue.");
                }

                var claimDetails = await _claimRepository.GetClaimDetails(claimId);
                if (claimDetails == null)
                {
                    return ApiResult<ClaimDetailsResponse>.ResponseNotFound("Claim not found for given id");
                }

                // The response object is returned directly and becomes an ApiResult through
                // ApiResult's implicit conversion. Each related entity that is absent yields an
                // empty string instead of null. Notes keeps only each note's text, in the order
                // the collection holds them; a null Notes collection would throw and end in the
                // server-error branch.
                return new ClaimDetailsResponse
                {
                    Id = claimDetails.Id,
                    ClaimConfigurationStatus = claimDetails.ClaimConfigurationStatus?.Name ?? string.Empty,
                    ClaimConfigurationReason = claimDetails.ClaimConfigurationReason?.Name ?? string.Empty,
                    ResolutiveStep = claimDetails.ResolutiveStep?.Step ?? string.Empty,
                    TransferredDepartment = claimDetails.TransferredDepartment?.Title ?? string.Empty,
                    Notes = claimDetails.Notes.Select(n => n.NoteDetail).ToList()
                };
            }
            catch (Exception ex)
            {
                return ApiResult<ClaimDetailsResponse>.ResponseServerError($"{ex.InnerException?.Message ?? ex.Message}");
            }
        }
        /// <summary>
        /// Builds the department dropdown from the tenant's main modules, leaving out appModuleID
        /// so a claim is not offered a transfer to the module it is already in.
        /// </summary>
        public async Task<ApiResult<ICollection<DepartmentDDL_Response>>> GetTransferredDepartmentsDdl(Guid appModuleID)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                var isValidUser = await _context.Users
                .Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider)
                .FirstOrDefaultAsync();

                if (isValidUser == null)
                {
                    return ApiResult<ICollection<DepartmentDDL_Response>>.ResponseUnauthorized(
                       "There is no active user session found. Please log in to continue.");
                }

                var userId = userInfo.Id;

                // The tenant filter is applied first and the main-module and exclusion conditions
                // after it. For three main modules A, B and C with appModuleID set to B, the list
                // holds A and C.
                var departments = await _context.AppModules.FilterByTenant(_tenantProvider)
                .Where(p => p.IsMainModule == true && p.Id != appModuleID)
                .ToListAsync();

                // An empty list gives not found rather than a success with no items.
                if (departments == null || departments.Count == 0)
                {
                    return ApiResult<ICollection<DepartmentDDL_Response>>.ResponseNotFound("No departments Found!");
                }

                ICollection<DepartmentDDL_Response> response = new List<DepartmentDDL_Response>();

                // Each entry pairs a module's Id with its Title, in the order the query returned
                // them.
                foreach (var item in departments)
                {
                    response.Add(new DepartmentDDL_Response(item.Id, item.Title));
                }

                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception ex)
            {
                return ApiResult<ICollection<DepartmentDDL_Response>>.ResponseServerError($"{ex.InnerException?.Message ?? ex.Message}");
            }
        }
        /// <summary>
        /// Builds the claim status dropdown from the statuses whose AppModuleId equals appModuleID
        /// within the current tenant. It follows the same user check and empty-means-not-found rule
        /// as the department list.
        /// </summary>
        public async Task<ApiResult<ICollection<ClaimStatusDDL_Response>>> GetClaimStatusDdl(Guid appModuleID)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                var isValidUser = await _context.Users
                .Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider)
                .FirstOrDefaultAsync();

                if (isValidUser == null)
                {
                    return ApiResult<ICollection<ClaimStatusDDL_Response>>.ResponseUnauthorized(
                       "There is no active user session found. Please log in to continue.");
                }

                var userId = userInfo.Id;

                var statuses = await _context.ClaimsConfigurationStatus
                .Where(P => P.AppModuleId == appModuleID).FilterByTenant(_tenantProvider)
                .ToListAsync();

                if (statuses == null || statuses.Count == 0)
                {
                    return ApiResult<ICollection<ClaimStatusDDL_Response>>.ResponseNotFound("No Claim Configuration Status Found!");
                }

                ICollection<ClaimStatusDDL_Response> response = new List<ClaimStatusDDL_Response>();

                // Each entry pairs a status Id with its Name, in query order, without sorting.
                foreach (var item in statuses)
                {
                    response.Add(new ClaimStatusDDL_Response(item.Id, item.Name));
                }

                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception ex)
            {
                return ApiResult<ICollection<ClaimStatusDDL_Response>>.ResponseServerError($"{ex.InnerException?.Message ?? ex.Message}");
            }
        }
        /// <summary>
        /// Builds the claim reason dropdown from the reasons whose AppModuleId equals appModuleID
        /// within the current tenant. It follows the same user check and empty-means-not-found rule
        /// as the status list.
        /// </summary>
        public async Task<ApiResult<ICollection<ClaimConfigurationReasonDDL_Response>>> GetClaimReasonsDdl(Guid appModuleID)
        {
            try
            {
                var userInfo = _currentUser.GetCurrentUser();

                var isValidUser = await _context.Users
                .Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider)
                .FirstOrDefaultAsync();

                if (isValidUser == null)
                {
                    return ApiResult<ICollection<ClaimConfigurationReasonDDL_Response>>.ResponseUnauthorized(
                       "There is no active user session found. Please log in to continue.");
                }

                var userId = userInfo.Id;

                var reasons = await _context.ClaimConfigurationReasons
                .Where(p => p.AppModuleId == appModuleID).FilterByTenant(_tenantProvider)
                .ToListAsync();

                if (reasons == null || reasons.Count == 0)
                {
                    return ApiResult<ICollection<ClaimConfigurationReasonDDL_Response>>.ResponseNotFound("No Claim Configuration Reason Found!");
                }

                ICollection<ClaimConfigurationReasonDDL_Response> response = new List<ClaimConfigurationReasonDDL_Response>();

                // Each entry pairs a reason Id with its Name, in query order, without sorting.
                foreach (var item in reasons)
                {
                    response.Add(new ClaimConfigurationReasonDDL_Response(item.Id, item.Name));
                }

                return ApiResult.ResponseSuccess(response);
            }
            catch (Exception ex)
            {
                // Uses the same message rule as the other methods: the inner exception's text when
                // present, otherwise the outer exception's.
                return ApiResult<ICollection<ClaimConfigurationReasonDDL_Response>>.ResponseServerError($"{ex.InnerException?.Message ?? ex.Message}");
            }
        }


        #endregion
    }
}
