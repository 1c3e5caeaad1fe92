/*
 * Builds two claim views: one page of a claim's notes, and a summary of a claim's status details.
 * Both methods first look up the current session user within the tenant and return Unauthorized if
 * it is missing. The notes method filters or orders the claim's notes by FilterBy and pages them.
 * It then formats each note's date with the user's display setting and maps each note to a
 * response. The status method loads one tenant-scoped claim with its reason, step and department
 * navigations and copies their names and ids into a response. Any exception becomes a server-error
 * result.
 */
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace cyrelor.Application.Services;
public partial class ClaimService : IClaimService, IAppService
{
    public async Task<ApiResult<SearchPageResponse<ClaimNotesSearchOptions>>> RetrieveClaimsNotes(SearchPageRequest<ClaimNotesSearchOptions> request, Guid claimId)
    {
        try
        {
            // The paging request is recast over Note entities; the query below pages with it
            // together with the sorter chosen next.
            var searchRequest = request.MapToSearchPage<Note, ClaimNotesSearchOptions>();

            // Maps FilterBy to a search or an ordering for the note query; None and any unknown
            // value leave the query unordered.
            Func<IQueryable<Note>, IQueryable<Note>> sorter = request.FilterBy switch
            {
                ClaimNotesSearchOptions.None => q => q,

                ClaimNotesSearchOptions.Notes => q => q.Where(x => x.NoteDetail.Contains(request.SearchTerm)),

                ClaimNotesSearchOptions.LatesOnTop => q =>
                    q.OrderByDescending(x => x.CreatedAt),

                ClaimNotesSearchOptions.EarlierOnTop => q =>
                    q.OrderBy(x => x.CreatedAt),

                _ => q => q
            };
            // 🔹 Get real DB user
            var userInfo = _currentUser.GetCurrentUser();

            // The user is looked up by id inside the current tenant, so a session id from another
            // tenant counts as no user; its Id is then reused to find that user's settings.
            var user = await _context.Users
                .Where(query => query.Id == userInfo.Id)
                .FilterByTenant(_tenantProvider)
                .FirstOrDefaultAsync();

            if (user == null)
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");

            // 🔹 Query Notes (❌ no Role join)
            var pagedResult = await _context.Notes
                .Include(notes => notes.CreatedByUser)
                .Where(note => note.ClaimId == claimId)
                .FilterByTenant(_tenantProvider)
                .ApplyDynamicFilter(sorter)
                .AsQueryable()
                .ToSearchPageAsync(
                    searchRequest,
                    sorter);

            // An empty page is reported as NotFound rather than returned as an empty success, so
            // asking past the last page also gives "No Notes Found!".
            if (pagedResult == null || !pagedResult.Data.Any())
                return ApiResult.ResponseNotFound("No Notes Found!");

            var notesList = pagedResult.Data.ToList();

            if (!notesList.Any())
                return ApiResult.ResponseNotFound("No Notes Found!");

            // 🔹 Get Setting
            var setting = await _context.Settings
                .Where(x => x.UserId == user.Id && !x.IsDeleted)
                .FirstOrDefaultAsync()
                ?? _context.GetTenantAdminSettings();

            // 🔹 Map Response
            var noteResponses = new List<ClaimNotesResponse>();

            // Re-sorts only the current page, newest first, unless FilterBy asked for the earliest on
            // top; the database order chosen by the sorter decides which notes land on this page.
            if (request.FilterBy != ClaimNotesSearchOptions.EarlierOnTop)
                notesList = notesList.OrderByDescending(p => p.CreatedAt).ToList();

            foreach (var item in notesList)
            {
                // Each date is formatted with the setting picked above: the user's own non-deleted
                // row, or the tenant admin settings when the user has none.
                var createdAt = FormatDateTime(setting, item.CreatedAt);

                // The first field is always empty here, and the author falls back to the
                // username's UniqueName when FullName is null or empty.
                noteResponses.Add(new ClaimNotesResponse(
                    string.Empty,
                    item.NoteDetail,
                    !string.IsNullOrEmpty(item.CreatedByUser.FullName) ? item.CreatedByUser.FullName : item.CreatedByUser.Username.UniqueName,
                    createdAt
                ));
            }

            // The page response is built from pagedResult, and its Data is then swapped for the
            // mapped notes, so callers get ClaimNotesResponse items in the re-sorted order.
            var mappedEntities = pagedResult.MapToSearchPageResponse();
            mappedEntities.Data = noteResponses;
            return ApiResult.ResponseSuccess(mappedEntities);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when one exists, since wrapped database
            // errors usually carry the useful text there.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }

    #region Get Claim Details Statuses

    /// <summary>
    /// The claim's status comes from DetermineClaimStatus. The remaining fields are display names
    /// and ids read from the claim's loaded navigations.
    /// </summary>
    public async Task<ApiResult<ClaimsStatusDetailResponse>> GetClaimDetailsStatuses(Guid id)
    {
        try
        {
            // The user is read untracked with Role, Permissions and AppModule, and is filtered by
            // tenant before matching the session id.
            var userInfo = _currentUser.GetCurrentUser();
            // Get user WITHOUT claims
            var user = await _context.Users
                .Include(x => x.Role)
                    .ThenInclude(r => r.Permissions)
                        .ThenInclude(p => p.AppModule)
                .AsNoTracking()
                .FilterByTenant(_tenantProvider)
                .FirstOrDefaultAsync(x => x.Id == userInfo.Id);

            // This check needs a user in the current tenant whose id matches the session's id.
            if (user == null)
                return ApiResult.ResponseUnauthorized(
                    "There is no active user session found. Please log in to continue.");

            // =========================================================
            // 2️⃣ Load Claim With Only Required Navigations
            // =========================================================

            var claim = _context.Claims
                  .Include(clm => clm.ClaimConfigurationReason)
                  .Include(clm => clm.ResolutiveStep)
                      .Include(clm => clm.TransferredDepartment)
                      .Include(clm => clm.ActionAbleStep)
                .FilterByTenant(_tenantProvider)
                .FirstOrDefault(clm => clm.Id == id);



            // The claim query is tenant-filtered, so an id that belongs to another tenant also
            // ends up here as NotFound.
            if (claim == null)
                return ApiResult.ResponseNotFound("Claim Detail Not Found.");

            // The status comes from DetermineClaimStatus; the fields below copy ids and names from
            // the loaded navigations.
            var claimStatusResult = new ClaimsStatusDetailResponse
            {
                ClaimStatus = DetermineClaimStatus(claim),
                ClaimConfigurationStatusId = claim.ClaimConfigurationStatusId ?? null,
                ReasonInAr = claim.ClaimConfigurationReason?.Name ?? string.Empty,
                ClaimConfigurationReasonId = claim.ClaimConfigurationReasonId ?? null,
                ResolutiveStep = claim.ResolutiveStep?.Step ?? string.Empty,
                ResolutiveStepId = claim.ResolutiveStepId ?? null,
                TransferredDepartment = claim.TransferredDepartment?.Title ?? string.Empty,
                TransferredDepartmentId = claim.TransferredDepartmentId ?? null,
            };
            // A missing ActionAbleStep navigation gives an empty step name and a null id, the same
            // pattern the initializer uses for the other navigations.
            claimStatusResult.ActionableStep = claim.ActionAbleStep?.StepName ?? string.Empty;
            claimStatusResult.ActionableStepid = claim.ActionAbleStepId ?? null;


            return ApiResult.ResponseSuccess(claimStatusResult);
        }
        catch (Exception ex)
        {
            // Failures are reported the same way as in RetrieveClaimsNotes: the inner message if
            // present, else the outer one.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }
    #endregion
}
