/*
 * Updates one claim's workflow fields within the current tenant and then records the consequences:
 * a system note, a user note, a transfer remark, a per-user completion record, transfer history
 * and a supervisor assignment. The claim fields are saved before any of these later steps. Each
 * later step reads that saved state, so the completion record and the approval lookup use the new
 * AppModuleId whenever a transfer department is given. The returned number comes from whichever
 * write ran last, so earlier counts are replaced.
 */
using cyrelor.Shared.Utility;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Infrastructure.CloudStorage;
namespace cyrelor.Infrastructure.Data.Repositories
{
    public partial class ClaimRepository : IClaimRepository
    {
        /// <summary>
        /// Returns (result, message). The transfer note, remark, transfer history and module move are
        /// written only when a transfer department is given, and a missing claim yields (0, ""). A
        /// refused division move returns -1, and any exception is logged and returns 0 with a
        /// generic message.
        /// </summary>
        public async Task<(int, string)> UpdateClaimDetail(
            Guid id,
            Guid? claimConfigurationStatusId,
            Guid? claimConfigurationReasonId,
            Guid? transferredDepartmentId,
            Guid? resolutiveStepId,
            int? followUpAlertDays,
            string? note,
            Guid currentUserId,
            string? remarks,
            bool isCompleted,
            Guid roleId,
            Guid? actionAbleStepId,
            Guid appModuleId)
        {
            try
            {
                // Holds the count from the most recent write; it stays 0 when no claim matches.
                int result = 0;
                // The claim is tracked by the context, so the property assignments below are
                // persisted by the next SaveChangesAsync.
                var claimDetail = _context.Claims.Where(p => p.Id == id).FilterByTenant(_tenantInfo).FirstOrDefault();
                // Loaded before the claim check because the division guard reads its Id whenever a
                // transfer department is given.
                var transferredDepartmentCurrentAppModule = await _context.AppModules.Where(p => p.Id == transferredDepartmentId).FilterByTenant(_tenantInfo).FirstOrDefaultAsync();
                if (claimDetail != null)
                {
                    // Captured before AppModuleId is overwritten, so the system note can name the
                    // module the claim is leaving.
                    var claimDetailCurrentAppModule = (await _context.AppModules.Where(p => p.Id == claimDetail.AppModuleId).FilterByTenant(_tenantInfo).Select(p => p.Title).FirstOrDefaultAsync());
                    // Case-insensitive division rule. For example, PracticeDivision "d1" with a
                    // target module that GetAppModule maps to Department2 returns -1 before
                    // anything is saved.
                    if (transferredDepartmentId != null && (claimDetail.PracticeDivision.ToLower() == "D1".ToLower() && CommonMethods.GetAppModule(transferredDepartmentCurrentAppModule.Id) == AppModulesEnum.Department2 || claimDetail.PracticeDivision.ToLower() == "D2".ToLower() && CommonMethods.GetAppModule(transferredDepartmentCurrentAppModule.Id) == AppModulesEnum.Department1))
                    {
                        return (-1, "You can not transfer D1 Claims to D2 or vice versa");
                    }
                    // These five fields are overwritten on every call, so passing null for any of
                    // them clears the stored value.
                    claimDetail.ClaimConfigurationStatusId = claimConfigurationStatusId == null ? null : claimConfigurationStatusId.Value;
                    claimDetail.ClaimConfigurationReasonId = claimConfigurationReasonId == null ? null : claimConfigurationReasonId.Value;
                    claimDetail.ResolutiveStepId = resolutiveStepId == null ? null : resolutiveStepId.Value;
                    claimDetail.FollowUPAlertDays = followUpAlertDays == null ? null : followUpAlertDays.Value;
                    claimDetail.ActionAbleStepId = actionAbleStepId == null ? null : actionAbleStepId.Value;
                    // The transfer department and module change only when a transfer is requested.
                    // The module takes the appModuleId argument, not the transfer department's id.
                    claimDetail.TransferredDepartmentId = transferredDepartmentId != null ? transferredDepartmentId.Value : claimDetail.TransferredDepartmentId;
                    claimDetail.AppModuleId = transferredDepartmentId != null ? appModuleId : claimDetail.AppModuleId;
                    // Committed first, so an exception in a later step leaves the claim updated
                    // while notes or assignments may be missing.
                    result = await _context.SaveChangesAsync();
                    if (transferredDepartmentId != null)
                    {
                        // Looks up the target module's title only to build the note text.
                        var transferredDepartmentModule = await _context.AppModules.Where(p => p.Id == transferredDepartmentId).FilterByTenant(_tenantInfo).Select(p => p.Title).FirstOrDefaultAsync();
                        var systemNote = new Note { NoteDetail = $"System Note: Claim marked for transfer from {claimDetailCurrentAppModule} to {transferredDepartmentModule} Department.", ClaimId = id, CreatedById = currentUserId, CreatedAt = DateTime.UtcNow };
                        result = await AddClaimNote(systemNote);
                    }
                    // A null or empty note is skipped, but whitespace-only text is still stored.
                    if (note != null && note != string.Empty)
                    {
                        var claimNote = new Note { NoteDetail = note, ClaimId = id, CreatedById = currentUserId, CreatedAt = DateTime.UtcNow };
                        result = await AddClaimNote(claimNote);
                    }
                    if (transferredDepartmentId != null)
                    {
                        // The remark is stored for every transfer, even when remarks is null.
                        var remark = new Remark { Remarks = remarks, TransferredDepartmentId = transferredDepartmentId, ClaimId = id, CreatedAt = DateTime.UtcNow, CreatedById = currentUserId };
                        result = await AddRemarks(remark);
                    }
                    if (isCompleted)
                    {
                        // Finds this user's existing completion record for the claim, so repeated
                        // completions update that record instead of adding another.
                        var getUserCompletedClaim = _context.UserCompletedClaims.FirstOrDefault(uc => uc.ClaimId == id && uc.CreatedById == currentUserId);
                        if (getUserCompletedClaim != null)
                        {
                            // The existing record moves to the claim's current module. This branch
                            // leaves result unchanged.
                            getUserCompletedClaim.IsCompleted = isCompleted;
                            getUserCompletedClaim.AppModuleId = claimDetail.AppModuleId;
                            _context.UserCompletedClaims.Update(getUserCompletedClaim);
                            await _context.SaveChangesAsync();
                        }
                        else
                        {
                            // A new record also stores the caller's role.
                            var lstClaimCompletedByUser = new UserCompletedClaim { IsCompleted = isCompleted, AppModuleId = claimDetail.AppModuleId, ClaimId = id, CreatedAt = DateTime.UtcNow, CreatedById = currentUserId, RoleId = roleId };
                            result = await AddUserCompletedClaim(lstClaimCompletedByUser);
                        }
                        // The returned count is discarded here.
                        await GetUserCompletedClaimsCountForToday(currentUserId);
                        if (transferredDepartmentId != null)
                        {
                            // Transfer history is written only when the claim is both completed
                            // and transferred in the same call.
                            result = await SaveClaimTransferHistory(id, appModuleId, transferredDepartmentId.Value, false);
                        }
                        // Approval rules are matched on the claim's module after any transfer
                        // update above.
                        var approvalManagements = await _context.ApprovalManagements.Include(p => p.SupervisorRole).ThenInclude(p => p.Users).Where(p => p.AppModuleId == claimDetail.AppModuleId).ToListAsync();
                        // The first rule's supervisor role is used, and the first user in that
                        // role gets the assignment; a role without users gets none.
                        var supervisor = approvalManagements.FirstOrDefault()?.SupervisorRole.Users.FirstOrDefault();
                        if (supervisor != null)
                        {
                            var claimAssignment = new ClaimAssignment();
                            // Value throws when the claim has no module. The catch then returns 0
                            // even though earlier saves have already been committed.
                            claimAssignment.AppModuleId = claimDetail.AppModuleId.Value;
                            claimAssignment.AssignedUserId = supervisor.Id;
                            claimAssignment.ClaimId = claimDetail.Id;
                            // A claim without a payer type is stored with Guid.Empty.
                            claimAssignment.PayerTypeId = claimDetail.PayerTypeId != null ? claimDetail.PayerTypeId.GetValueOrDefault() : Guid.Empty;
                            _context.ClaimAssignments.Add(claimAssignment);
                            // The query runs against the database, so the assignment added
                            // above is not yet included. Ordering newest first selects the
                            // newest stored assignment, the previous one, which is handed to the
                            // current user.
                            var claimAssignments = await _context.ClaimAssignments.FilterByTenant(_tenantInfo).Where(claim => claim.ClaimId != Guid.Empty && claim.ClaimId == claimDetail.Id).Where(ca => ca != null).OrderByDescending(ca => ca.CreatedAt).FirstOrDefaultAsync();
                            if (claimAssignments != null)
                            {
                                // The earlier assignment is handed to the caller, while the new
                                // one goes to the supervisor.
                                claimAssignments.AssignedUserId = currentUserId;
                                _context.ClaimAssignments.Update(claimAssignments);
                            }
                            // A single save commits both the new supervisor assignment and the
                            // reassignment.
                            await _context.SaveChangesAsync();
                        }
                    }
                }
                // The message is empty on every path that reaches here, including when no claim
                // was found.
                return (result, "");
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when one exists, and the caller only
                // receives the generic text.
                _logger.LogInformationWithContext(ex.InnerException?.Message ?? ex.Message);
                return (0, "Some Error Occured! Please try again later.");
            }
        }
    }
}
