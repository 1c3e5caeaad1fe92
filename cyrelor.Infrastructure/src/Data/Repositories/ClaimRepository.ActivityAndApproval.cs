/*
 * Records claim activity (transfer history, remarks, completed-claim markers, notes, transferred
 * departments, follow-up assignments and payer types) through the shared _dbContext. Most writers
 * save right away and return the SaveChangesAsync count. Most also catch exceptions and log only
 * the inner or outer message, so a 0 can mean either that nothing was written or that the call
 * failed. ApplyWorkloadManagementRules groups rule details by normalized field name, reads the
 * matching claim property through ClaimAssignmentService.ClaimPropertyMap and tests each detail
 * with Evaluate. ApprovePendingClaims moves claims into their transferred module and completes
 * their assignments in a single save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.ClaimAggregate.Events;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.BackgroundJobs.ClaimAssignmentJob;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Extensions;

namespace cyrelor.Infrastructure.Data.Repositories;

public partial class ClaimRepository : IClaimRepository
{
    /// <summary>
    /// Writes one transfer row, with isSentBack stored as given. Returns the number of entries
    /// saved, or 0 when the save throws, because the catch returns the initial value.
    /// </summary>
    public async Task<int> SaveClaimTransferHistory(Guid claimId, Guid fromDepartmentId, Guid toDepartmentId, bool isSentBack = false)
    {
        int result = 0;
        try
        {
            var newHistory = new ClaimTransferHistory
            {
                ClaimId = claimId,
                FromDepartmentId = fromDepartmentId,
                ToDepartmentId = toDepartmentId,
                IsSentBack = isSentBack
            };
            
            _dbContext.ClaimTransferHistory.Add(newHistory);
            result = await _dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Logs the immediate inner exception's message when there is one, since EF Core's
            // DbUpdateException usually wraps the database error. Only one level is unwrapped.
            _logger.LogInformationWithContext((ex.InnerException ?? ex).Message);     
            return result;
        }
        return result;
    }
        
    /// <summary>
    /// Counts the tenant's completed records created by this user whose CreatedAt date equals
    /// today's local date. The rows are loaded and then counted in memory. For example, a record
    /// stamped 23:30 yesterday is excluded.
    /// </summary>
    public async Task<int> GetUserCompletedClaimsCountForToday(Guid id)
    {
        var completedClaims = await _dbContext.UserCompletedClaims.FilterByTenant(_tenantProvider)
            .Where(clm => clm.IsCompleted == true && clm.CreatedById == id && clm.CreatedAt.Date == DateTime.Today.Date)
            .ToListAsync();

        return completedClaims?.Count ?? 0;
    }
    
    /// <summary>
    /// A null argument returns 0 without touching the context, so callers can't tell it apart from
    /// a save that wrote nothing. No exception handling here, so save errors reach the caller.
    /// </summary>
    public async Task<int> AddRemarks(Remark remarks)
    {
        if (remarks == null)
        {
            return 0;
        }

        _dbContext.Remarks.Add(remarks);
        return await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Same null-to-0 rule as AddRemarks. Save errors are not caught.
    /// </summary>
    public async Task<int> AddUserCompletedClaim(UserCompletedClaim completedClaim)
    {
        if (completedClaim == null)
        {
            return 0;
        }

        _dbContext.UserCompletedClaims.Add(completedClaim);
        return await _dbContext.SaveChangesAsync();
    }

  
    /// <summary>
    /// AddClaimNoteRange and AddClaimFollowUpAssignmnet rely on this. The latter reads the note's
    /// Id after this call returns.
    /// </summary>
    public async Task<int> AddClaimNote(Note note)
    {
        int result = 0;
        try
        {
            await _dbContext.Notes.AddAsync(note);
            result = await _dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogInformationWithContext((ex.InnerException ?? ex).Message);
        }

        return result;
    }

    /// <summary>
    /// All notes go through one SaveChangesAsync call. With a relational provider that call runs in
    /// one transaction, so on failure none of the notes are kept and 0 is returned.
    /// </summary>
    public async Task<int> AddClaimNoteRange(List<Note> notes)
    {
        int result = 0;
        try
        {
            await _dbContext.Notes.AddRangeAsync(notes);
            result = await _dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogInformationWithContext((ex.InnerException ?? ex).Message);
        }
        
        return result;
    }

    /// <summary>
    /// Builds one query: notes of the claim with their creating user, scoped to the tenant, then
    /// passed through the caller's filter by ApplyDynamicFilter. Any exception yields an empty list
    /// instead of propagating.
    /// </summary>
    public async Task<ICollection<Note>> GetClaimNotes(Guid claimId, Func<IQueryable<Note>, IQueryable<Note>> filter)
    {
        try
        {
            var notesQuery = _dbContext.Notes.Include(notes => notes.CreatedByUser)
                                     .Where(note => note.ClaimId == claimId)
                                     .FilterByTenant(_tenantProvider)
                                     .ApplyDynamicFilter(filter);


            return await notesQuery.ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogInformationWithContext((ex.InnerException ?? ex).Message);
            return new List<Note>();
        }
    }

    public async Task<int> AddTransferredDepartment(TransferredDepartment department)
    {
        int result = 0;
        try
        {
            await _dbContext.TransferredDepartments.AddAsync(department);
            result = await _dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogInformationWithContext((ex.InnerException ?? ex).Message);
        }

        return result;
    }

    /// <summary>
    /// Keeps one follow-up row per claim: it updates the first row found for ClaimId, or inserts
    /// the given object. A non-blank NoteDetail is first stored as a Note through AddClaimNote,
    /// which commits in its own save. That note therefore remains even if the later save fails.
    /// </summary>
    public async Task<int> AddClaimFollowUpAssignmnet(ClaimFollowUpAssignment followUpAssignment, Guid userId)
    {
        int result = 0;
        try
        {
            if (followUpAssignment.NoteDetail != null && followUpAssignment.NoteDetail.Trim() != String.Empty)
            {
                Note noteObj = new Note()
                {
                    NoteDetail = followUpAssignment.NoteDetail,
                    ClaimId = followUpAssignment.ClaimId,
                    CreatedById = followUpAssignment.CreatedById,
                    CreatedAt = DateTime.UtcNow,
                };
                
                await AddClaimNote(noteObj);
                // NoteId on the incoming object only reaches the database on the insert path. The
                // update branch copies just alert days, note text, follow-up date and updater.
                followUpAssignment.NoteId = noteObj.Id;
            }
             
            var existingAssignment = await _dbContext.ClaimFollowUpAssignments
                .Where(c => c.ClaimId == followUpAssignment.ClaimId)
                .FirstOrDefaultAsync();

            if (existingAssignment != null)
            {
                existingAssignment.FollowUpAlertDays = followUpAssignment.FollowUpAlertDays;
                existingAssignment.NoteDetail = followUpAssignment.NoteDetail;
                existingAssignment.FollowUpDate = followUpAssignment.FollowUpDate;
                existingAssignment.UpdateById = userId;
                // Update marks every column of the tracked row as modified, not only the four
                // assigned above.
                _dbContext.ClaimFollowUpAssignments.Update(existingAssignment);
            }
            else
            {
                  await _dbContext.ClaimFollowUpAssignments.AddAsync(followUpAssignment);
            }
                    
            result = await _dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogInformationWithContext((ex.InnerException ?? ex).Message);
        }

        return result;
    }

    public async Task<int> AddPayerType(PayerType payerType)
    {
        int result = 0;
        try
        {
            await _dbContext.PayerTypes.AddAsync(payerType);
            result = await _dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogInformationWithContext((ex.InnerException ?? ex).Message);
        }

        return result;
    }

    /// <summary>
    /// The lookup is tenant-scoped, so an id from another tenant, or an unknown id, returns 0
    /// without any delete.
    /// </summary>
    public async Task<int> DeletePayerType(Guid id)
    {
        int result = 0;
        try
        {
            var payerTypeToDelete = _dbContext.PayerTypes.FilterByTenant(_tenantProvider).Where(p => p.Id == id).FirstOrDefault();
            if (payerTypeToDelete != null)
            {
                _dbContext.PayerTypes.Remove(payerTypeToDelete);
                result = await _dbContext.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformationWithContext((ex.InnerException ?? ex).Message);
        }

        return result;
    }

    /// <summary>
    /// Returns rule.RoleId only when every field group has at least one satisfied detail (AND
    /// across fields, OR within a field), otherwise Guid.Empty. Keys lose spaces and case, so
    /// "Practice Division" groups as "practicedivision". Example: payertype=A, payertype=B, state=X
    /// passes a claim with payertype B and state X. A rule with no details returns RoleId. A group
    /// whose property can't be mapped never sets the flag, so it fails.
    /// </summary>
    private Guid ApplyWorkloadManagementRules(Claim claim, WorkLoadManagementDto rule)
    {
        var groupedRule = rule.WorkLoadManagementRuleDetails.GroupBy(d => d.ClaimConfigurationRuleField.Value.Replace(" ", "").ToLower());
        
        // Each module lookup yields Guid.Empty if the row is absent. The non-empty AppModuleId
        // checks below then keep such a module from matching.
        var practiceMgmtD1ModuleId = _dbContext.AppModules
                                    .Where(m => m.Id == Guid.Parse("2665FD8E-59F3-4B56-B991-5510A85C64D8"))
                                    .Select(m => m.Id)
                                    .FirstOrDefault();
        var practiceMgmtD2ModuleId = _dbContext.AppModules
                                   .Where(m => m.Id == Guid.Parse("3665FD8E-59F3-4B56-B991-5510A86C69D9"))
                                   .Select(m => m.Id)
                                   .FirstOrDefault();

        foreach (var rules in groupedRule)
        {
            var key = rules.Key;
            var allRulesSatisfied = false;

            foreach (var crf in rules)
            {
                // For claims in either of the two modules, a practice-division detail passes only
                // on an exact, case-sensitive "D1" or "D2" value, and the detail's own operator
                // and value are ignored. Claims in other modules fall through to Evaluate.
                if (key == "practicedivision")
                {
                    var claimProp = ClaimAssignmentService.ClaimPropertyMap.GetProperty(key);
                    if (claimProp == null) continue;

                    var fieldValue = claimProp.GetValue(claim);

                    if (claim.AppModuleId != Guid.Empty && claim.AppModuleId == practiceMgmtD1ModuleId)
                    {
                        if (fieldValue != null && fieldValue.ToString() == "D1")
                        {
                            allRulesSatisfied = true;
                            break;
                        }
                    }
                    else if (claim.AppModuleId != Guid.Empty && claim.AppModuleId == practiceMgmtD2ModuleId)
                    {
                        if (fieldValue != null && fieldValue.ToString() == "D2")
                        {
                            allRulesSatisfied = true;
                            break;
                        }
                    }
                    else if (fieldValue != null && Evaluate(fieldValue, crf.ClaimConfigurationRuleFieldValue, crf.LogicalOperator, crf.MinRangeValue, crf.MaxRangeValue, crf.OtherFieldValue))
                    {
                        allRulesSatisfied = true;
                        break;
                    }

                }
                else
                {
                    var claimProp = ClaimAssignmentService.ClaimPropertyMap.GetProperty(key);
                    if (claimProp == null) continue;

                    var fieldValue = claimProp.GetValue(claim);
                    if (fieldValue != null && Evaluate(fieldValue, crf.ClaimConfigurationRuleFieldValue, crf.LogicalOperator, crf.MinRangeValue, crf.MaxRangeValue, crf.OtherFieldValue))
                    {
                        allRulesSatisfied = true;
                        break;
                    }
                }
            }

            if (!allRulesSatisfied)
            {
                return Guid.Empty;
            }
        }
        return rule.RoleId;
    }

    /// <summary>
    /// Dispatches on the lower-cased operator, and a null or unknown operator yields false.
    /// Equality is case-insensitive against the rule value, or against otherFieldValue when the
    /// rule value is non-empty. Ordering operators need both sides to parse as double: 150 "&gt;="
    /// "100" is true, while "abc" "&gt;=" "100" is false. "between" reads its bounds with
    /// double.Parse.
    /// </summary>
    private static bool Evaluate(object fieldValue, EmbeddedValueDto? rule, string operation, string minRangeValue, string maxRangeValue, string otherFieldValue)
    {
        if (fieldValue == null) return false;

        string fieldStr = fieldValue.ToString();
        string ruleValue = rule?.Value ?? string.Empty;

        return operation?.ToLowerInvariant() switch
        {
            // Case-insensitive string comparison
            "equals" or "=="  or "=" => string.Equals(fieldStr, ruleValue, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(ruleValue) && string.Equals(fieldStr, otherFieldValue, StringComparison.OrdinalIgnoreCase)),

            "contains" => fieldStr.Contains(ruleValue, StringComparison.OrdinalIgnoreCase),

            "!=" or "notequals" => !string.Equals(fieldStr, ruleValue, StringComparison.OrdinalIgnoreCase),

            "startswith" => fieldStr.StartsWith(ruleValue, StringComparison.OrdinalIgnoreCase),
            "endswith" => fieldStr.EndsWith(ruleValue, StringComparison.OrdinalIgnoreCase),

            "between" => double.TryParse(fieldStr, out var betweenValue)
                 && betweenValue >= double.Parse(minRangeValue) && betweenValue <= double.Parse(maxRangeValue),

            ">=" or "<=" or "<" or ">" when double.TryParse(fieldStr, out double fieldNum) && double.TryParse(ruleValue, out double compareNum) => operation switch
            {
                ">" => fieldNum > compareNum,
                "<" => fieldNum < compareNum,
                ">=" => fieldNum >= compareNum,
                "<=" => fieldNum <= compareNum,
                _ => false
            },
            _ => false
        };
    }

    /// <summary>
    /// Loads the requested claims, their assignments and the payer-type values of all target
    /// modules up front. A claim with a TransferredDepartmentId must have a payer type defined in
    /// that module, compared case-insensitively. The first claim without one returns (-1, message)
    /// before any save, so nothing in the batch is written. Otherwise everything is committed in
    /// one save, and (count, "") is returned, or (0, "") on an exception.
    /// </summary>
    public async Task<(int, string)> ApprovePendingClaims(ICollection<Guid> claimsIdList)
    {
        int result = 0;
        try
        {
            List<Claim> pendingClaims = await _dbContext.Claims
                                .Include(x=>x.AppModule)
                                .FilterByTenant(_tenantProvider)
                                .Where(claim => claimsIdList.Contains(claim.Id))
                                .ToListAsync();
            List<ClaimAssignment> claimAssignments = await _dbContext.ClaimAssignments.FilterByTenant(_tenantProvider)
                                .Where(claim => claim.ClaimId != Guid.Empty && claimsIdList.Contains(claim.ClaimId))
                                .ToListAsync();
            // One query for the payer values of every distinct target module avoids a query per
            // claim.
            List<Guid?> newAppModuleIdList = pendingClaims.Select(p => p.TransferredDepartmentId).Distinct().ToList();
            List<ClaimConfigurationRuleFieldValue> payerTypes = await _dbContext.ClaimConfigurationRuleFieldValues.FilterByTenant(_tenantProvider)
                                                    .Where(p => newAppModuleIdList.Contains(p.ModuleId.Value)).ToListAsync();

            foreach (Claim claim in pendingClaims)
            {
                if (claim.TransferredDepartmentId != null)
                {
                    // The module row supplies the title used in the error message and in the D2
                    // check below.
                    var appModule = await _dbContext.AppModules
                                                 .FilterByTenant(_tenantProvider)
                                                 .Where(m => m.Id == claim.TransferredDepartmentId.Value)
                                                 .FirstOrDefaultAsync();

                    var payerTypeItem = payerTypes.FirstOrDefault(p => p.ModuleId.Value == claim.TransferredDepartmentId.Value && string.Equals(p.FieldValue, claim.PayerType, StringComparison.OrdinalIgnoreCase));
                    if (payerTypeItem == null)
                    {
                        return (-1, "Pending claims could not be approved. Payer type " + claim.PayerType + " is not defined in the Module " + appModule.Title);
                    }
                    // Only this exact title sets PracticeDivision, and it stores lower-case "d2".
                    if (appModule.Title == "Insurance AR D2")
                    {
                        claim.PracticeDivision = "d2";
                    }
                    // The claim takes the configured spelling, so a claim with "medicare" matched
                    // to "Medicare" is saved as "Medicare".
                    claim.PayerType = payerTypeItem?.FieldValue;
                    claim.PayerTypeId = payerTypeItem == null ? null : payerTypeItem.Id;
                    claim.AppModuleId = claim.TransferredDepartmentId == null ? null : claim.TransferredDepartmentId.Value;
                    // The save below publishes it: the claim is assigned in its new module.
                    claim.AddDomainEvent(new UpdateClaimDomainEvent(claim));
                }
            }

            // Assignments of every requested claim are completed, including claims that had no
            // TransferredDepartmentId.
            foreach(ClaimAssignment claimAssignment in claimAssignments)
            {
                claimAssignment.Status = "Completed";
            }

            // Claim moves, raised domain events and assignment statuses are committed together by
            // this one call.
            result = await _dbContext.SaveChangesAsync();

        }
        catch (Exception ex)
        {
            _logger.LogInformationWithContext((ex.InnerException ?? ex).Message);
        }

        return (result, "");
    }


}
