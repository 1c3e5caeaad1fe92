/*
 * Handles renaming and deleting claim configuration reasons, and creating, listing, fetching,
 * updating and deleting claim configuration statuses, as part of the partial ClaimService. Each
 * method reads the caller from _currentUser, and most first confirm that the user exists in
 * _context.Users under FilterByTenant before touching data. Single records are found by id through
 * FilterByTenant(_tenantProvider) and SingleOrDefaultAsync, changed in memory, then written with
 * one SaveChangesAsync call. Every method wraps its work in try/catch and reports outcomes as
 * ApiResult values rather than throwing.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Claim;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using static cyrelor.Shared.Enums.OrderByEnums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services;

public partial class ClaimService : IClaimService, IAppService
{
    /// <summary>
    /// Renames one reason. The caller must exist as a stored user under the tenant filter, then the
    /// reason with the given id is loaded, its Name is overwritten with the argument as passed, and
    /// the change is saved; the checks yield Unauthorized, NotFound or Success in that order.
    /// </summary>
    public async Task<ApiResult> UpdateClaimsReasonName(Guid id, string Name)
    {
        try
        {
            // GetCurrentUser supplies the caller's identity; only its Id is used, to find the
            // stored user.
            CurrentUser? userInfo = _currentUser.GetCurrentUser();

            // The extracted id is matched against stored users under the tenant filter; a user
            // absent from this tenant gives null here and ends the call with Unauthorized.
            Domain.Entities.UserAggregate.User? checkUserInfo = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (checkUserInfo is null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }

            // SingleOrDefaultAsync returns null for no match and throws if more than one row
            // matches, which the catch below turns into a server error.
            ClaimConfigurationReason claim = await _context.ClaimConfigurationReasons
                .Where(r => r.Id == id). FilterByTenant(_tenantProvider).AsQueryable().SingleOrDefaultAsync();

            if (claim is null)
            {
                return ApiResult.ResponseNotFound("No Reason Found!");
            }

            // The loaded entity is tracked by the context, so changing Name in place is enough for
            // SaveChangesAsync to write the update without an explicit Update call.
            claim.Name = Name;
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess("Reason Name Updated Successfully!");

        }
        catch (Exception e)
        {
            // The inner exception's message is preferred when present, so a wrapped database error
            // surfaces its underlying text rather than the wrapper's generic one.
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
        

    }

    /// <summary>
    /// Marks a reason deleted by setting IsDeleted to true after the same user check and lookup as
    /// the rename; the row stays in the table and is only flagged.
    /// </summary>
    public async Task<ApiResult> DeleteClaimsReason(Guid id)
    {
        try
        {
            CurrentUser? userInfo = _currentUser.GetCurrentUser();

            Domain.Entities.UserAggregate.User? checkUserInfo = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (checkUserInfo is null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }

            Guid currentUserId = userInfo.Id;

            var claim = await _context.ClaimConfigurationReasons
               .Where(r => r.Id == id).FilterByTenant(_tenantProvider).AsQueryable().SingleOrDefaultAsync();
               
            if (claim is null)
            {
                return ApiResult.ResponseNotFound("No Reason Found!");
            }

            claim.IsDeleted = true;
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess("Reason Deleted Successfully!");

        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// Creates a status from the request; invalid requests return BadRequest with the validator's
    /// errors and never reach the database.
    /// </summary>
    public async Task<ApiResult> AddClaimsStatus(ClaimsAddStatusRequest request)
    {
        try
        {
            // ValidateAsync has to run first, because IsValid and ValidationResult are read from
            // the request afterwards.
            await request.ValidateAsync();

            if (!request.IsValid)
            {
                // ErrorList wraps the validator's error collection so each failed rule is returned
                // to the caller.
                return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
            }

            var userInfo = _currentUser.GetCurrentUser();

            // Unlike the other user lookups this one includes the user's Setting, and a missing
            // user yields NotFound rather than Unauthorized.
            var checkUserInfo = await _context.Users.Include(query => query.Setting).Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (checkUserInfo is null)
            {
                return ApiResult.ResponseNotFound("There is no active user session found. Please log in to continue.");
            }

            // CreatedById comes from the stored user rather than the token, and CreatedAt uses
            // DateTime.Now, the server's local clock, not UTC.
            var claimstatus = new ClaimConfigurationStatus
            {
                Name = request.StatusName,
                CreatedAt = DateTime.Now,
                CreatedById = checkUserInfo.Id,
                AppModuleId = request.AppModuleId 

            };

            // Add only marks the new entity for insertion; nothing reaches the database until
            // SaveChangesAsync completes.
            _context.ClaimsConfigurationStatus.Add(claimstatus);
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess("Claim status saved successfully!");

        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// Lists the statuses created by the current user as a search page, mapping each entity to a
    /// ClaimsStatusResponse.
    /// </summary>
    public async Task<ApiResult<Shared.Extensions.SearchPageResponse<Shared.Enums.ClaimsStatusesSearchOptions>>> GetClaimsStatuses()
    {
        try
        {
            CurrentUser? userInfo = _currentUser.GetCurrentUser();

            Domain.Entities.UserAggregate.User? checkUserInfo = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (checkUserInfo is null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }


            // A fresh SearchPageRequest with no caller input is mapped to a SearchPage, so paging
            // and ordering come from that type's defaults.
            Shared.Extensions.SearchPage<ClaimConfigurationStatus, Shared.Enums.ClaimsStatusesSearchOptions> searchPage = new Shared.Extensions.SearchPageRequest<Shared.Enums.ClaimsStatusesSearchOptions>().MapToSearchPage<ClaimConfigurationStatus, Shared.Enums.ClaimsStatusesSearchOptions>();

            var userId = userInfo.Id;

            // Only rows whose CreatedById equals the caller's id are kept, then the tenant filter
            // applies and ToSearchPageAsync pages the result using searchPage.
            Shared.Extensions.SearchPage<ClaimConfigurationStatus, Shared.Enums.ClaimsStatusesSearchOptions>? response1 = await _context.ClaimsConfigurationStatus.Where(c => c.CreatedById == userId)
                .FilterByTenant(_tenantProvider).AsQueryable().ToSearchPageAsync(searchPage);

            // A null page or an empty Data collection returns NotFound instead of an empty list,
            // so a user with no statuses of their own sees NotFound.
            if (response1?.Data is null || !response1.Data.Any())
            {
                return ApiResult.ResponseNotFound("No Statuses Found!");
            }

            List<ClaimConfigurationStatus> list = response1.Data.ToList();


            if (!list.Any())
            {
                return ApiResult.ResponseNotFound("No Statuses Found!");
            }

            int count = list.Count();

            var items = new List<ClaimsStatusResponse>();

            foreach (var item in list)
            {
               

                        // Each entity becomes one response item in page order; Name is exposed as
                        // Status and UpdateById as UpdateBy.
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

            // Paging metadata is copied from the entity page, then Data is replaced with the
            // mapped items so the response carries response objects, not entities.
            var response = response1.MapToSearchPageResponse();

            response.Data = items;

            return ApiResult<ApiResult>.ResponseSuccess(response);

        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }


    /// <summary>
    /// Returns one status by id as a ClaimsStatusResponse, looking it up under the tenant filter.
    /// </summary>
    public async Task<ApiResult<ClaimsStatusResponse>> GetClaimsStatusById(Guid id)
    {
        try
        {
            var userInfo = _currentUser.GetCurrentUser();
            var currentUserId = userInfo.Id;

            // An id equal to Guid.Empty ends the call with BadRequest before the database is
            // queried.
            if (id.Equals(Guid.Empty))
            {
                return ApiResult.ResponseBadRequest("Please provide valid Guid!");
            }

            var statuses = await _context.ClaimsConfigurationStatus.Where(x => x.Id == id)
                 .FilterByTenant(_tenantProvider).AsQueryable().SingleOrDefaultAsync();

            if (statuses is null)
            {
                return ApiResult.ResponseNotFound("No Statuses Found!");
            }

            // Uses the same field mapping as the list method, so both endpoints return identically
            // shaped items.
            var response = new ClaimsStatusResponse
            {
                Id = statuses.Id,
                Status = statuses.Name,
                CreatedById = statuses?.CreatedById ?? default,
                IsActive = statuses.isActive,
                UpdateBy = statuses?.UpdateById ?? default,
                CreatedAt = statuses.CreatedAt,
                UpdatedAt = statuses.UpdatedAt
            };

            return ApiResult<ApiResult> .ResponseSuccess(response);

        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// Sets the activation state of one status to the given enum value, loading it by id under the
    /// tenant filter and saving the change.
    /// </summary>
    public async Task<ApiResult> UpdateClaimsStatusStatus(Guid id, Shared.Enums.ClaimsStatusStatusEnum isActive)
    {
        try
        {
            CurrentUser? userInfo = _currentUser.GetCurrentUser();
            Guid currentUserId = userInfo.Id;

            ClaimConfigurationStatus? claimstatus = await _context.ClaimsConfigurationStatus
                            .Where(r => r.Id == id)
                            .FilterByTenant(_tenantProvider).AsQueryable().SingleOrDefaultAsync();
            if (claimstatus is null)
            {
                return ApiResult.ResponseNotFound("No Status Found!");
            }

            // The enum argument is stored as given; no transition between states is checked.
            claimstatus.isActive = isActive;
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess("Status Status Updated Successfully!");

        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// Renames a status the same way reasons are renamed, loading it by id under the tenant filter
    /// and saving the tracked change.
    /// </summary>
    public async Task<ApiResult> UpdateClaimsStatusName(Guid id, string Name)
    {
        try
        {
            CurrentUser? userInfo = _currentUser.GetCurrentUser();
            Guid currentUserId = userInfo.Id;

            ClaimConfigurationStatus? claimstatus = await _context.ClaimsConfigurationStatus
                            .Where(r => r.Id == id)
                            .FilterByTenant(_tenantProvider).AsQueryable().SingleOrDefaultAsync();
            if (claimstatus is null)
            {
                return ApiResult.ResponseNotFound("No Status Found!");
            }

            claimstatus.Name = Name;
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess("Status Name Updated Successfully!");

        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }

    /// <summary>
    /// Flags a status as deleted, following the same user check, lookup and IsDeleted update as
    /// DeleteClaimsReason.
    /// </summary>
    public async Task<ApiResult> DeleteClaimsStatus(Guid id)
    {
        try
        {
            CurrentUser? userInfo = _currentUser.GetCurrentUser();

            Domain.Entities.UserAggregate.User? checkUserInfo = await _context.Users.Where(query => query.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

            if (checkUserInfo is null)
            {
                return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");
            }

            Guid currentUserId = userInfo.Id;

            var claim = await _context.ClaimsConfigurationStatus
               .Where(r => r.Id == id).FilterByTenant(_tenantProvider).AsQueryable().SingleOrDefaultAsync();

            if (claim is null)
            {
                return ApiResult.ResponseNotFound("No Status Found!");
            }

            claim.IsDeleted = true;
            await _context.SaveChangesAsync();

            return ApiResult.ResponseSuccess("Status Deleted Successfully!");

        }
        catch (Exception e)
        {
            return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
        }
    }
}
