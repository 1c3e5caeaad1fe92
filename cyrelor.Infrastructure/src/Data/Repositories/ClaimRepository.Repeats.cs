// Repeats of ClaimRepository members kept out of the build (listed in the csproj's Compile Remove):
// the copy that builds is named beside each. Lines moved here unchanged.
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;

namespace cyrelor.Infrastructure.Data.Repositories
{
    public partial class ClaimRepository : IClaimRepository
    {
        // From ClaimRepository.PagedConfigurationRules.cs: both fields are declared in ClaimRepository.cs.
		private readonly DatabaseContext _dbContext;
		private readonly IVisibilityLevelService _visibilityLevelService;

        // From ClaimRepository.FieldNamesAndValues.cs: the copy in ClaimRepository.AddFieldValue.cs builds
        // (it creates the payer-type module, permissions and user links).
        /// <summary>
        /// Addfields the value.
        /// </summary>
        /// <param name="claimConfigurationRuleFieldValue">claim Configuration Rule Field Value.</param>
        /// <param name="moduleId"></param>
        /// <param name="isAddingPayerTypeValue"></param>
        /// <param name="roleId">Assign Default appmodule viewing right to Selected or Default role</param>
        /// <param name="userIdList">list of userids for which we assigning this new Payer Type</param>
        /// <returns>Task<int></returns>
        public async Task<int> AddFieldValue(ClaimConfigurationRuleFieldValue  claimConfigurationRuleFieldValue , Guid moduleId, bool isAddingPayerTypeValue = false, Guid? roleId = null, List<Guid> userIdList = null)
        {
            int isSaveChanges = 0;
            // Values must be unique per module within the tenant, compared trimmed and
            // case-insensitive, whichever field they belong to. A duplicate returns 0 and nothing
            // is added.
            var validate =  _dbContext.ClaimConfigurationRuleFieldValues.FilterByTenant(_tenantProvider).AsNoTracking().Where(p => p.FieldValue.Trim().ToLower() == claimConfigurationRuleFieldValue.FieldValue.Trim().ToLower() 
                                                                                                         && claimConfigurationRuleFieldValue.ModuleId == p.ModuleId);
                       if (!await validate.AnyAsync().ConfigureAwait(false))
            {
                await _dbContext.ClaimConfigurationRuleFieldValues.AddAsync(claimConfigurationRuleFieldValue).ConfigureAwait(false);
                isSaveChanges = await _dbContext.SaveChangesAsync().ConfigureAwait(false);
            }
            return isSaveChanges;
        }

        // From ClaimRepository.FieldNamesAndValues.cs: the copy in ClaimRepository.UpdateClaimDetail.cs
        // builds; this one writes ClaimChange rows and Claim members (Note, Completed, ExportWorkLoadUser,
        // Remarks as text) the entities do not have.
        /// <summary>
        /// Updates the claim detail.
        /// </summary>
        /// <param name="id">Id.</param>
        /// <param name="claimConfigurationStatusId">claim Configuration Status Id.</param>
        /// <param name="claimConfigurationReasonId">claim Configuration Reason Id.</param>
        /// <param name="transferredDepartmentId">transferred Department Id.</param>
        /// <param name="resolutiveStepId">resolutive Step Id.</param>
        /// <param name="followUpAlertDays">follow Up Alert Days.</param>
        /// <param name="note">note.</param>
        /// <param name="currentUserId"> current User Id.</param>
        /// <param name="remarks">remarks.</param>
        /// <param name="isCompleted">completed.</param>
        /// <param name="roleId">role Id.</param>
        /// <returns>Task<int></returns>
        public async Task<(int, string)> UpdateClaimDetail(Guid id, 
            Guid? claimConfigurationStatusId, 
            Guid? claimConfigurationReasonId, 
            Guid? transferredDepartmentId, 
            Guid? resolutiveStepId, 
            int? followUpAlertDays, string note,
            Guid currentUserId, string remarks, bool isCompleted, Guid roleId,
            Guid ? actionAbleStepId, Guid appModuleId)
        {
            int isSaveChanges = 0;
            string saveClaimDetailResult = "";
            // The claim is loaded without tracking. The Update call below attaches it and marks
            // every column modified, so the whole row is written, not only the changed fields.
            var claimData = _dbContext.Claims.AsNoTracking().FilterByTenant(_tenantProvider).Where(p => p.Id == id).FirstOrDefault();
            // A claim that is missing or outside the tenant returns 0 with no message.
            if (claimData != null)
            {
                // Each new lookup resolves to its display text, or to empty text when the id is
                // null or not found in the tenant.
                var claimConfigStatus = _dbContext.ClaimConfigurationStatuses.FilterByTenant(_tenantProvider)
                    .AsNoTracking().FirstOrDefault(p => p.Id == claimConfigurationStatusId)?.Text ?? "";
                var claimConfigReason = _dbContext.ClaimConfigurationReasons.FilterByTenant(_tenantProvider)
                    .AsNoTracking().FirstOrDefault(p => p.Id == claimConfigurationReasonId)?.ClaimConfigureReason ?? "";
                var transferDepartment = _dbContext.ClaimTransferredDepartments.FilterByTenant(_tenantProvider)
                    .AsNoTracking().FirstOrDefault(p => p.Id == transferredDepartmentId)?.Department ?? "";
                var resolutiveStepValue = _dbContext.ResolutiveSteps.FilterByTenant(_tenantProvider)
                    .AsNoTracking().FirstOrDefault(p => p.Id == resolutiveStepId)?.StepText ?? "";
                var actionAbleStepValue = _dbContext.ActionAbleSteps.FilterByTenant(_tenantProvider)
                    .AsNoTracking().FirstOrDefault(p => p.Id == actionAbleStepId)?.StepText ?? "";

                // This is built before claimData is changed so the Old fields read the stored
                // values. Moving it below the assignments would record the new values as old.
                // Missing lookups and null ids are recorded as empty text.
                ClaimChange claimChange = new ClaimChange
                {
                    Id = Guid.NewGuid(),
                    ClaimId = id,
                    UserId = currentUserId,
                    OldClaimConfigurationStatus = claimData.ClaimConfigurationStatusId == null ? "" : _dbContext.ClaimConfigurationStatuses.FilterByTenant(_tenantProvider).FirstOrDefault(p => p.Id == claimData.ClaimConfigurationStatusId)?.Text ?? "",
                    OldClaimConfigurationReason = claimData.ClaimConfigurationReasonId == null ? "" : _dbContext.ClaimConfigurationReasons.FilterByTenant(_tenantProvider).FirstOrDefault(p => p.Id == claimData.ClaimConfigurationReasonId)?.ClaimConfigureReason ?? "",
                    OldNote = claimData.Note,
                    OldResolutiveSTEP = claimData.ResolutiveStepId == null ? "" : _dbContext.ResolutiveSteps.FilterByTenant(_tenantProvider).FirstOrDefault(p => p.Id == claimData.ResolutiveStepId)?.StepText ?? "",
                    OldTransferredDepartment = claimData.TransferredDepartmentId == null ? "" : _dbContext.ClaimTransferredDepartments.FilterByTenant(_tenantProvider).FirstOrDefault(p => p.Id == claimData.TransferredDepartmentId)?.Department ?? "",
                    OldRemarks = claimData.Remarks,
                    OldFollowUpAlertDays = claimData.FollowUpAlertDays ?? 0,
                    OldCompleted = claimData.Completed ?? false,
                    NewClaimConfigurationStatus = claimConfigStatus,
                    NewClaimConfigurationReason = claimConfigReason,
                    NewNote = note,
                    NewResolutiveSTEP = resolutiveStepValue,
                    NewTransferredDepartment = transferDepartment,
                    NewRemarks = remarks,
                    NewFollowUpAlertDays = followUpAlertDays ?? 0,
                    NewCompleted = isCompleted,
                    CreatedByFullName = _dbContext.Users.FilterByTenant(_tenantProvider).Where(p => p.Id == currentUserId).Select(p => $"{p.FirstName} {p.SurName}").FirstOrDefault()
                };

                // Zero clears the follow-up days to null, null keeps the stored value, and any
                // other number replaces it. For example, 0 gives null, null with a stored 5 keeps
                // 5, and 7 gives 7.
                claimData.FollowUpAlertDays = followUpAlertDays == 0 ? null : (followUpAlertDays == null ? claimData.FollowUpAlertDays : followUpAlertDays);
                // A null id passes this check because null never equals Guid.Empty, so null clears
                // the status while Guid.Empty leaves it unchanged. The reason, department and step
                // checks below work the same way.
                if (claimConfigurationStatusId != Guid.Empty)
                {
                    claimData.ClaimConfigurationStatusId = claimConfigurationStatusId;
                }
                if (claimConfigurationReasonId != Guid.Empty)
                {
                    claimData.ClaimConfigurationReasonId = claimConfigurationReasonId;
                }                                
                if (transferredDepartmentId != Guid.Empty)
                {
                    claimData.TransferredDepartmentId = transferredDepartmentId;
                }                
                // Only the RCM module sets the actionable step, and every other module sets the
                // resolutive step. The change record tracks only the resolutive step text.
                if (appModuleId == AppModuleIds.RCM)
                {
                    if (actionAbleStepId != Guid.Empty)
                    {
                        claimData.ActionAbleStepId = actionAbleStepId;
                    }
                }
                else
                {
                    if (resolutiveStepId != Guid.Empty)
                    {
                        claimData.ResolutiveStepId = resolutiveStepId;
                    }
                }

                claimData.Note = note;
                claimData.Remarks = remarks;
                // Once Completed is true it stays true, and passing false cannot reopen the claim.
                // The change record still logs NewCompleted as the value passed in.
                if (claimData.Completed != true)
                {
                    claimData.Completed = isCompleted;
                }
                _dbContext.ClaimChanges.AddAsync(claimChange).ConfigureAwait(false);
                if (roleId == AuthConstants.DefaultNonAdminRoleId)
                {
                    //for non admin user export data through this functionality and lock that item so could not be edit by any non admin user.
                    claimData.ExportWorkLoadUser = currentUserId;
                }
                _dbContext.Claims.Update(claimData);
                saveClaimDetailResult = "Successfully Saved";
                isSaveChanges = await _dbContext.SaveChangesAsync().ConfigureAwait(false);
            }
            return (isSaveChanges, saveClaimDetailResult);
        }
    }
}
