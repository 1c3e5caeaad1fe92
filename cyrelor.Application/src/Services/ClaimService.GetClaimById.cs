/*
 * Builds the detail view of one claim for the signed-in user. GetClaimById first loads that user,
 * with role, permissions and their modules, limited to the current tenant. It then loads the claim
 * through the repository and flattens it into a ClaimDetailResponse. The response also says
 * whether the user may assign the claim to a user or team: an admin role always may, and any other
 * role needs update rights on the "Assign User/Team" module. Each outcome is returned as an
 * ApiResult: unauthorized, not found, success, or server error.
 */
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
using cyrelor.Application.Requests.Claim;
using cyrelor.Application.Responses.ClaimResponse;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Security.Claims;
using System.Security.Cryptography;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;

using System.Linq.Expressions;
using Microsoft.VisualBasic;
using Claim = cyrelor.Domain.Entities.ClaimAggregate.Claim;
using Payer = cyrelor.Application.Responses.ClaimResponse.Payer;
using ServiceLocation = cyrelor.Application.Responses.ClaimResponse.ServiceLocation;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Enums;
using cyrelor.Domain.Entities.RolePermissionAggregate;

using System.Linq;
using CsvHelper.Configuration.Attributes;
using cyrelor.Infrastructure.Services;
using System.Reflection.Metadata.Ecma335;
using Microsoft.EntityFrameworkCore.ChangeTracking;


namespace cyrelor.Application.Services;


/// <summary>
/// Pairs a string key with a running integer total that starts at 0.
/// </summary>
public record SearchCounterObject
{
    public string CounterKey { get; set; }
    public int Total { get; set; } = 0;
}

public partial class ClaimService :
    IClaimService, IAppService
{
    /// <summary>
    /// Private record holding a claim's id, assignee, follow-up days as text, approval flag, charge
    /// id, nested patient/payer and provider/location groups, and service lines.
    /// </summary>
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
    /// Private record pairing a claim id with a count of issues that defaults to 0.
    /// </summary>
    private record SortClaimAcceptance
    {
        public string? ClaimId { get; set; }

        public int IssuesCount { get; set; } = 0;

    }

    public async Task<ApiResult<ClaimDetailResponse>> GetClaimById(Guid id)
    {
        var userInfo = _currentUser.GetCurrentUser();
        // The tenant filter means a user id from another tenant finds no row and is treated as
        // having no session. Reads are untracked because the user is only inspected.
        User? user = await _context.Users.Include(x => x.Role).ThenInclude(r => r.Permissions).ThenInclude(p => p.AppModule).FilterByTenant(_tenantProvider).AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == userInfo.Id);
        if (user == null)
            return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");


        // The user check runs first, so a caller without a session gets unauthorized even when the
        // claim id does not exist.
        Claim? claim = await _claimRepository.GetClaimsByIdAsync(id);
        if (claim == null)
        {
            return ApiResult.ResponseNotFound("Claim not found for given id");
        }
        // Only the permission lookup and the mapping are inside this try; failures while loading
        // the user or the claim are not caught here.
        try
        {
            bool canAssignToUserTeam = false;

            // Comparing lowercased names lets "Admin" or "ADMIN" match. An admin skips the
            // permission query entirely.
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

                // The module-title filter runs in the database, and the same test is repeated in
                // memory before taking the first match. With a non-empty title, the IsNullOrEmpty
                // branch never applies.
                var userPermission = _context.Permissions
                    .Include(p => p.AppModule)
                    .Where(p => p.RoleId == user.RoleId)
                    .Where(p => (string.IsNullOrEmpty(visibilityFor) || p.AppModule.Title == visibilityFor))
                    .AsEnumerable()
                    .FirstOrDefault(p => string.IsNullOrEmpty(visibilityFor) || p.AppModule.Title == visibilityFor);

                // With no permission row for this module, assignment stays disallowed.
                if (userPermission != null)
                {
                    // Only the update right grants assignment; read rights alone do not.
                    canAssignToUserTeam = userPermission.IsUpdate;
                }
            }

            // AssignedUserOrTeam takes the first assignment whose status is "pending" in any
            // letter case, and falls back to Guid.Empty when none is pending or the claim has no
            // assignments. IsApprovalPending is true only when a transferred department is set and
            // differs from the claim's own module: transferred equal to module gives false. Fields
            // of related entities that are null become empty strings. Address, NPI and tax id
            // fields are always empty.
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
                        ClaimStatus = DetermineClaimStatus(claim),
                        ReasonInAr = claim.ClaimConfigurationReason?.Name ?? string.Empty,
                        ResolutiveStep = claim.ResolutiveStep?.Step ?? string.Empty,
                        TransferredDepartment = claim.TransferredDepartment?.Title ?? string.Empty,
                    }
                },
                CanAssignToUserTeam = canAssignToUserTeam
            };

            // The response is returned as a success only after the whole object has been built
            // without an exception.
            return ApiResult.ResponseSuccess(response);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred, because it usually carries the
            // underlying database or provider error; otherwise the outer message is used.
            return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
        }
    }


}
