using AutoMapper;
using AutoMapper.QueryableExtensions;
using CsvHelper;
using CsvHelper.Configuration;
using OfficeOpenXml;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic.FileIO;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.BulkProcess;
using cyrelor.Application.Requests.Claim;
using cyrelor.Application.Requests.ClaimAssignment;
using cyrelor.Application.Requests.ClaimAssignments;
using cyrelor.Application.Requests.ClaimStatus;
using cyrelor.Application.Requests.ClaimStatus.ViewRequests;
using cyrelor.Application.Requests.Export;
using cyrelor.Application.Requests.FileManagement;
using cyrelor.Application.Requests.FileManagement.ViewRequests;
using cyrelor.Application.Requests.Note;
using cyrelor.Application.Responses.Budget;
using cyrelor.Application.Responses.ClaimAssignedUserOrTeamResponse;
using cyrelor.Application.Responses.ClaimFollowUpLogResponse;
using cyrelor.Application.Responses.ClaimNoteResponse;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Application.Responses.ClaimStatusResponse;
using cyrelor.Application.Responses.DashboardResponse;
using cyrelor.Application.Responses.File;
using cyrelor.Application.Responses.Payer.ViewRequests;
using cyrelor.Application.Responses.ResolutiveStepResponse;
using cyrelor.Application.Responses.TaskResponse;
using cyrelor.Application.Services.Handlers;
using cyrelor.Application.Services.Handlers.LLM;
using cyrelor.Application.Services.Handlers.Notifications;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Interfaces;
using cyrelor.Shared.IntegrationEvent;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Security.Claims;
using System.Security.Cryptography;
using cyrelor.Domain.Entities.ActivityLogAggregate;
using cyrelor.Domain.Entities.BudgetAggregate;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Infrastructure.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Identity.Permissions;
using cyrelor.Infrastructure.Identity.RoleScope;
using cyrelor.Infrastructure.Repositories;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Infrastructure.SettingsDependencyInjection;
using cyrelor.Shared.Abstractions;
using cyrelor.Application.Validators;

using System.Linq.Expressions;
using Microsoft.VisualBasic;
using ExceptionContext = cyrelor.Application.Resources.ExceptionContext;
using Claim = cyrelor.Domain.Entities.ClaimAggregate.Claim;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Enums;
using cyrelor.Domain.Entities.RolePermissionAggregate;

using cyrelor.Application.Responses.ClaimSearchResponse;
using cyrelor.Domain.Entities.TaskAggregate;
using cyrelor.Application.Helpers.ClaimSorters;
using System.Linq;
using CsvHelper.Configuration.Attributes;
using cyrelor.Infrastructure.Services;
using cyrelor.Shared.Services;
using cyrelor.Application.Extensions;
using System.Reflection.Metadata.Ecma335;
using Microsoft.EntityFrameworkCore.ChangeTracking;


namespace cyrelor.Application.Services;


/// <summary>
/// Pairs a counter key with a running total that starts at zero.
/// </summary>
public record SearchCounterObject
{
    public string CounterKey { get; set; }
    public int Total { get; set; } = 0;
}

public partial class ClaimService :
    IClaimService, IAppService
{
    private record ClaimCompleteDetail
    {
        public Guid? Id { get; set; }

        public Guid? AssignedUserOrTeam { get; set; }
        public string? FollowUpAlertDays { get; set; }
        public Boolean IsApprovalPending { get; set; }

        public string? ChargeId { get; set; }

        public PatientAndPayerInformation PatientAndPayerInformation { get; set; }

        public ProviderAndServiceLocation ProviderAndServiceLocation { get; set; }

        public List<ServiceLine> ServiceLines { get; set; }

    }

    /// <summary>
    /// Pairs a claim id with its issue count, which starts at zero.
    /// </summary>
    private record SortClaimAcceptance
    {
        public string? ClaimId { get; set; }

        public int IssuesCount { get; set; } = 0;

    }

    /// <summary>
    /// Builds the full claim detail for display and works out whether the signed-in user may
    /// reassign the claim.
    /// </summary>
    public async Task<ApiResult<ClaimDetailResponse>> GetClaimById(Guid id)
    {
        var userInfo = _currentUser.GetCurrentUser();
        // The user is loaded with role, permissions and modules, scoped to the current tenant. No
        // match in this tenant ends the call as unauthorized before the claim is looked up.
        User? user = await _context.Users.Include(x => x.Role).ThenInclude(r => r.Permissions).ThenInclude(p => p.AppModule).FilterByTenant(_tenantProvider).AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == userInfo.Id);
        if (user == null)
            return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");


        // The claim is looked up only after the user is confirmed. An unknown id returns not
        // found.
        Claim? claim = await _claimRepository.GetClaimsByIdAsync(id);
        if (claim == null)
        {
            return ApiResult.ResponseNotFound("Claim not found for given id");
        }
        try
        {
            bool canAssignToUserTeam = false;

            // The role name is compared in lower case, so "Admin" in any casing may always
            // reassign without a permission lookup.
            if (user.Role.Name.ToLower() == "admin")
            {
                canAssignToUserTeam = true;
            }
            else
            {
                // Check if the user has edit permission
                var allModules = await _context.AppModules
                    .AsNoTracking()
                    .ToListAsync();
                var visibilityFor = "Assign User/Team";

                // Only the permission row for this role whose module title is exactly "Assign
                // User/Team" decides reassignment. Without such a row the flag stays false.
                var userPermission = _context.Permissions
                    .Include(p => p.AppModule)
                    .Where(p => p.RoleId == user.RoleId)
                    .Where(p => (string.IsNullOrEmpty(visibilityFor) || p.AppModule.Title == visibilityFor))
                    .AsEnumerable()
                    .FirstOrDefault(p => string.IsNullOrEmpty(visibilityFor) || p.AppModule.Title == visibilityFor);

                if (userPermission != null)
                {
                    // The update flag, not view access, is what allows reassigning the claim.
                    canAssignToUserTeam = userPermission.IsUpdate;
                }
            }

            var response = new ClaimDetailResponse
            {
                Id = claim.Id,
                AssignedUserOrTeam = claim.ClaimAssignments?.FirstOrDefault(x => x.Status.ToLower() == "pending")?.AssignedUserId ?? default(Guid),
                FollowUpAlertDays = claim.ClaimFollowUpAssignment?.FollowUpAlertDays.ToString() ?? string.Empty,
                ServiceLines = claim.ServiceLines.Count > 0 ? claim.ServiceLines : new List<ServiceLine>(),
                IsApprovalPending = claim.TransferredDepartmentId != null && claim.TransferredDepartmentId != claim.AppModuleId,
                ChargeId = claim.ChargeID,
                PatientAndPayerInformation = new PatientAndPayerInformation
                {
                    Patient = new Patient
                    {
                        PatientName = claim.PatientName,
                        Address = "",
                        DateOfBirth = claim.PatientDateOfBirth.ToString()
                    },
                    ResponsiblePayer = new Payer
                    {
                        Name = claim.ResponsiblePayer
                    },
                    PrimaryPayer = new Payer
                    {
                        Name = claim.PrimaryPayerName,
                        CarrierId = claim.PrimaryInsuranceID,
                        PayerType = claim.PayerType
                    },
                    SecondaryPayer = new Payer
                    {
                        Name = claim.SecondaryPayerName,
                        CarrierId = claim.SecondaryInsuranceID,
                        PayerType = claim.SecondaryPayerType
                    }
                },
                ProviderAndServiceLocation = new ProviderAndServiceLocation
                {
                    BillingProvider = new Provider
                    {
                        Name = claim.BillingProvider,
                        Address = string.Empty,
                        NPI = string.Empty,
                        TaxId = "",
                    },
                    RenderingProvider = new Provider
                    {
                        Name = claim.RenderingProvider,
                        Address = string.Empty,
                        NPI = string.Empty,
                        TaxId = "",
                    },
                    ServiceLocation = new ServiceLocation
                    {
                        Name = claim.LocationName,
                        Address = string.Empty,
                        NPI = string.Empty,
                        TaxId = "",
                    },
                    ClaimsStatus = new ClaimsStatus
                    {
                        ClaimStatus = DeterMineClaimStatus(claim),
                        ReasonInAr = claim.ClaimConfigurationReason?.Name ?? string.Empty,
                        ResolutiveStep = claim.ResolutiveStep?.Step ?? string.Empty,
                        TransferredDepartment = claim.TransferredDepartment?.Title ?? string.Empty,
                    }
                },
                CanAssignToUserTeam = canAssignToUserTeam
            };

            return ApiResult.ResponseSuccess(response);
        }
        catch (Exception)
        {
            return ApiResult.ResponseSuccess("");
        }
    }

    /// <summary>
    /// Returns one page of a claim's notes, newest first, each with an author name and local time.
    /// Any exception becomes a server error result.
    /// </summary>
    public async Task<ApiResult<SearchPageResponse<ClaimNotesSearchOptions>>> ClaimNotesSearchResult(
    SearchPageRequest<ClaimNotesSearchOptions> request,
    Guid claimId)
    {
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
            // Holds one entry per note on the current page only, in the same order as the notes.
            // Gaps are never measured across page boundaries.
            var tatValues = new List<TimeSpan>();

            // Notes arrive newest first, so each gap is the current note's time minus the previous
            // (newer) note's time. For example, notes created at 10:00 and then 09:30 give the
            // second entry -30 minutes.
            for (int i = 0; i < notes.Count; i++)
            {
                // The first note on the page has nothing before it to compare with, so its value
                // is zero.
                if (i == 0)
                {
                    // TAT of the first note is 0, as there is no prior note
                    tatValues.Add(TimeSpan.Zero);
                }
                else
                {
                    // Calculate TAT as the difference with the previous note
                    TimeSpan tat = notes[i].CreatedAtUtc - notes[i - 1].CreatedAtUtc;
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

}
