/*
 * Declines a batch of claims within the current tenant and hands each one back to whoever held it
 * before. It loads the claims and their assignment history, then picks each claim's latest and
 * second-latest assignment by CreatedAt. It marks the latest assignment Declined and reassigns it
 * to the previous holder, clears the claim's transferred department, optionally attaches a note,
 * and reopens the previous holders' most recent completion record. All changes are written by one
 * SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.BackgroundJob;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.BackgroundJobs;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using System.Linq.Expressions;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace cyrelor.Infrastructure.Data.Repositories
{
    public partial class ClaimRepository : IClaimRepository
    {
		/// <summary>
		/// Returns the entry count reported by SaveChangesAsync, or 0 when any step throws.
		/// </summary>
		public async Task<int> DeclinePendingClaims(ICollection<Guid> claimsIdList, string note, Guid userId)
		{
            var result = 0;

            try
            {
                var pendingClaims = await _Context
               .Claims
               .FilterByTenant(_tenantProvider)
               .Where(claim => claimsIdList.Contains(claim.Id))
               .ToListAsync();


                // Fetch the assignment history for the selected claims
                var assignmentHistory = await _Context
                    .ClaimAssignments
                    .FilterByTenant(_tenantProvider)
                    .Where(claim => claim.ClaimId != Guid.Empty && claimsIdList.Contains(claim.ClaimId)).ToListAsync();

                // Get the latest assignment (most recent CreatedAt)
                var latestAssignments = assignmentHistory
                    .GroupBy(ca => ca.ClaimId)
                    .Select(g => g.OrderByDescending(ca => ca.CreatedAt).First())
                    .ToList();

                // Get the second-latest assignment (if it exists)
                var secondLatestAssignments = assignmentHistory
                    .GroupBy(ca => ca.ClaimId)
                    .Select(g => g.OrderByDescending(ca => ca.CreatedAt).Skip(1).FirstOrDefault()) // Skip the latest one
                    .Where(ca => ca != null) // Filter out nulls
                    .ToList();


                // Previous assignees across all selected claims; Distinct keeps the completion
                // query's IN list free of repeats when one user held several claims.
                var secondLatestAssignmentsIds=secondLatestAssignments.Select(ca => ca.AssignedUserId).Distinct().ToList();

                // For each previous assignee, takes their single newest completion record. The
                // filter is on the creating user only, so that record may belong to a claim
                // outside claimsIdList.
                var allUserCompletedClaims = await _Context
                        .UserCompletedClaims
                        .FilterByTenant(_tenantProvider)
                        .Where(uc => secondLatestAssignmentsIds.Contains(uc.CreatedById))
                        .GroupBy(uc => uc.CreatedById)
                        .Select(g => g.OrderByDescending(ca => ca.CreatedAt).First())
                        .ToListAsync();


                List<Note> notes = new List<Note>();
                foreach (var claim in pendingClaims)
                {
                    claim.TransferredDepartmentId = null;
                    // A null or empty note adds nothing, but a whitespace-only note is still
                    // stored, once per claim.
                    if (note != null && note!=string.Empty)
                    {
                        notes.Add(new Note
                        {
                            NoteDetail = note,
                            ClaimId = claim.Id,
                            CreatedById = userId,
                            CreatedAt = DateTime.UtcNow
                        });
                    }
                    
                }
                 
                
                foreach (var userCompletedClaim in allUserCompletedClaims)
                {
                    userCompletedClaim.IsCompleted = false;
                }


                if (notes.Count > 0)
                {
                    // Called before SaveChangesAsync so the notes are written together with the
                    // other changes.
                    await AddClaimNoteRange(notes);
                }
                if (allUserCompletedClaims.Count > 0)
                {
                    _Context.UserCompletedClaims.UpdateRange(allUserCompletedClaims);
                }


                // Persists the cleared TransferredDepartmentId; claims not found for this tenant
                // are simply absent from the list.
                _Context.Claims.UpdateRange(pendingClaims);

                
                foreach (var claim in latestAssignments)
                {
                    claim.Status = "Declined";
                    // With history A at 09:00 and B at 10:00, the latest record is B and the
                    // second-latest is A, so B becomes Declined and is assigned to A. A claim with
                    // only one assignment keeps its current user.
                    claim.AssignedUserId = secondLatestAssignments.FirstOrDefault(ca => ca.ClaimId == claim.ClaimId)?.AssignedUserId ?? claim.AssignedUserId;
                    claim.DeclinedByUserId = userId;
                }
                _Context.ClaimAssignments.UpdateRange(latestAssignments);

                // One save for claims, assignments, completions and any tracked notes, so they are
                // stored together.
                result = await _Context.SaveChangesAsync();
            }
            catch (Exception ex)
            {

                // The exception is only logged, so callers see it as a result of 0.
                _Logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
            }

            return result;
        }
    }
}
