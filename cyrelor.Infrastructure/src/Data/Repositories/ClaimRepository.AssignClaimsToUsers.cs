/*
 * Spreads claims whose import has completed across the current tenant's active users, following
 * the tenant's workload management rules. It first builds a tally for each eligible user: how many
 * pending assignments they got today, their payer types, and the per-day capacity of the given app
 * module. Each workload rule then hands every claim it accepts to the least-loaded user who shares
 * the rule's payer type and still has room. A claim is assigned at most once across all rules. The
 * resulting assignments and system notes are collected in memory and saved together at the end.
 */
using Ardalis.GuardClauses;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.BackgroundJob;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.BackgroundJobs;
using cyrelor.Shared;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Enums.User;
using System;
using System.Linq.Expressions;
using UserAssignedClaims = cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob.UserAssignedClaims;

namespace cyrelor.Infrastructure.Data.Repositories;

public partial class ClaimRepository : IClaimRepository
{
    /// <summary>
    /// The appmoduleId is used only to look up a fallback department title for notes and to load
    /// per-day capacity, not to filter claims.
    /// </summary>
    public async Task AssignClaimsToUsersAsync(List<Claim> Claims, Guid? appmoduleId = null)
    {
        var appModuleTitle = "";
        if (appmoduleId.HasValue)
        {
            // An unknown module id leaves the title as an empty string rather than null.
            appModuleTitle = await _dbContext.AppModules.Where(x => x.Id == appmoduleId).Select(x => x.Title).FirstOrDefaultAsync() ?? "";
        }
        // Only claims whose import has completed are considered; this narrows the Claims list
        // handed in.
        Claims = Claims.Where(x => x.ClaimStatus == ClaimStatusEnum.ImportCompleted).ToList();

        var userAssignmentList = new List<ClaimAssignment>();
        var claimNote = new List<Note>();
        // Assignments and notes accumulate in the two lists above and are saved only after every
        // workload rule has been processed.
        var workLoadManagementList = await GetWorkLoadManagementForClaimAssignment(_tenantProvider.GetCurrentTenantId());

        var claimsAssignedUsers = new List<UserAssignedClaims>();
        // Eligible users are active, not deleted, in the current tenant, not in the one excluded
        // role id, and not on a full-day leave covering today; a half-day leave does not exclude a
        // user.
        var users = await _dbContext.Users
            .Where(u => u.Status == UserStatus.Active && 
            !u.IsDeleted && 
            u.RoleId != Guid.Parse("5DD9A762-4FC8-4DC5-B1EB-4B3E919DA27A") && 
            u.TenantId == _tenantProvider.GetCurrentTenantId()
            && !u.UserLeaves.Any(ul => ul.StartDate <= DateTime.UtcNow.Date && ul.EndDate >= DateTime.UtcNow.Date && !ul.IsHalfLeave))
            .Include(x => x.UserLeaves)
            .Include(x => x.Role)
            .Include(x => x.UserPayerTypes)
            .ThenInclude(x => x.PayerType)
            .ToListAsync();

        if (users.Count > 0)
        {
            // Without an appmoduleId this query matches no rows, so every user's PerDayCapacity
            // becomes 0 and the later check (count 0 < capacity 0 is false) assigns nothing.
            var perDayCapacity = await _dbContext.PerDayCapacities
                .Where(x => appmoduleId.HasValue && x.AppModuleId == appmoduleId && !x.IsDeleted && x.IsActive)
                .ToListAsync();

            foreach (var user in users)
            {
                // This is one query per user: today's pending assignments (status compared
                // case-insensitively) whose claim is not yet Assigned form the user's starting
                // load.
                var assignedClaims = await _dbContext.ClaimAssignments
                    .Include(x => x.Claim)
                    .Where(ca => !ca.IsDeleted && ca.AssignedUserId == user.Id && ca.Status.ToLower() == "pending" && ca.CreatedAt.Date == DateTime.UtcNow.Date && ca.Claim.ClaimStatus != ClaimStatusEnum.Assigned)
                    .Include(ca => ca.Claim)
                    .ToListAsync();

                claimsAssignedUsers.Add(new UserAssignedClaims()
                {
                    Id = user.Id,
                    AssignedClaimsCount = assignedClaims.Count,
                    PayerTypes = user.UserPayerTypes.Select(x => new EmbeddedValueDto()
                    {
                        Id = x.PayerTypeId,
                        Value = x.PayerType.FieldValue
                    }).ToList(),
                    RoleId = user.RoleId.Value,
                    IsHalfLeave = user.UserLeaves != null && user.UserLeaves.Any() ? user.UserLeaves.Where(leave => !leave.IsHalfLeave).FirstOrDefault()?.IsHalfLeave ?? false : false,
                    User = user,
                    PerDayCapacity = perDayCapacity != null && perDayCapacity.Any(x => x.AppModuleId == appmoduleId) ? perDayCapacity.Where(x => x.AppModuleId == appmoduleId).FirstOrDefault().Capacity : 0
                });
            }
        }
        // With no workload rules, nothing is assigned or saved.
        if (workLoadManagementList != null && workLoadManagementList.Any())
        {
            foreach (var workload in workLoadManagementList)
            {
                // Candidates for this rule are users whose payer types include the rule's payer
                // type.
                var activeUserWithAttributes = claimsAssignedUsers.Where(x => x.PayerTypes.Select(x => x.Id).ToList().Contains(workload.PayerTypeId)).ToList();
                try
                {
                    foreach (var claim in Claims)
                    {
                        // A claim is skipped when the rule check yields Guid.Empty or when the
                        // claim belongs to a different app module than the rule.
                        if(ApplyWorkloadManagementRules(claim, workload) == Guid.Empty || claim.AppModuleId != workload.AppModuleId)
                        {
                            Console.WriteLine(workload.Id.ToString()+ "not applicable");
                            continue;
                        }
                        try
                        {
                            // A claim already taken under an earlier rule is not reassigned, so
                            // the first matching rule wins.
                            if (!userAssignmentList.Exists(ca => ca.ClaimId == claim.Id))
                            {
                                // The chosen user is the least-loaded one under capacity. For
                                // example, with A at 2 of 5 and B at 1 of 5, B is picked.
                                var assignedUser = activeUserWithAttributes.Where(x => (x.AssignedClaimsCount < x.PerDayCapacity))
                                    .OrderBy(r => r.AssignedClaimsCount).FirstOrDefault();
                                if (assignedUser != null)
                                {
                                    // The count is raised here so the next claim sees the new
                                    // load. In the example, B rises to 2 and ties with A, and the
                                    // stable OrderBy then picks whichever comes first in the list.
                                    activeUserWithAttributes.Find(x => x.Id == assignedUser.Id).AssignedClaimsCount = activeUserWithAttributes.Find(x => x.Id == assignedUser.Id).AssignedClaimsCount + 1;
                                    userAssignmentList.Add(new ClaimAssignment()
                                    {
                                        AssignedUserId = assignedUser.Id,
                                        ClaimId = claim.Id,
                                        CreatedAt = DateTime.UtcNow,
                                        ImportedBy = claim.CreatedBy,
                                        IsDeleted = claim.IsDeleted,
                                        TenantId = _tenantProvider.GetCurrentTenantId(),
                                        AppModuleId = claim.AppModuleId.Value,
                                        PayerTypeId = claim.PayerTypeId ?? Guid.Empty
                                    });
                                    // The claim's own module title is preferred, with the title
                                    // looked up from appmoduleId used when it is empty.
                                    var appModuleT = String.IsNullOrEmpty(claim.AppModule?.Title) ? appModuleTitle : claim.AppModule?.Title;
                                    // The note is recorded as created by the assigned user and
                                    // names them by full name, or by username when the full name
                                    // is null.
                                    claimNote.Add(new Note()
                                    {
                                        NoteDetail = $"System Note: Claim assigned to user {assignedUser.User.FullName ?? assignedUser.User.Username.UniqueName} in {appModuleT} Department.",
                                        ClaimId = claim.Id,
                                        CreatedById = assignedUser.Id,
                                        CreatedAt = DateTime.UtcNow
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure inside one rule is logged and processing moves on to the next
                    // rule, keeping the assignments already collected.
                    _logger.LogError("ClaimRepository > AssignClaimToUsersAsync");
                }
            }

            // Assignments are saved before their notes.
            await AddClaimAssignmentAsync(userAssignmentList);
            await AddClaimNoteRange(claimNote);
        }
    }
}
