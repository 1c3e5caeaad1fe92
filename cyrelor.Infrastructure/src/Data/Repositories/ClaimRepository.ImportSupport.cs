/*
 * Supports the claim import flow through the shared _context. It loads a tenant's active workload
 * rules as DTOs and deletes an upload history together with the claims it imported and the rows
 * tied to those claims. It also maps a claim's POS, division and payer type text into rule flags
 * and adds claims to the per-payer-type totals of an AR summary. The deletion method only stages
 * removals and writes them all in one SaveChanges call. Callers can pair CreateExecutionStrategy
 * with BeginTransactionAsync and SaveChangesAsync to group their own writes.
 */
using Ardalis.GuardClauses;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using cyrelor.Domain;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.Admin;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.ValueObjects;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using System.Data.Common;

namespace cyrelor.Infrastructure.Data.Repositories
{
    public partial class ClaimRepository : IClaimRepository
    {
        /// <summary>
        /// Returns only rules for the tenant that are active and not soft-deleted, projected in the
        /// query into WorkLoadManagementDto with their details flattened to id/value pairs.
        /// </summary>
        private async Task<List<WorkLoadManagementDto>> GetWorkLoadManagementForClaimAssignment(Guid tenantId)
        {
            
            return await _context.WorkLoadManagementRules
                .Include(w => w.WorkLoadManagementRuleDetails).ThenInclude(w => w.ClaimConfigurationRuleField)
                .Include(w => w.WorkLoadManagementRuleDetails).ThenInclude(w => w.ClaimConfigurationRuleFieldValue)
                .Where(w => w.TenantId == tenantId && !w.IsDeleted && w.IsActive)
                .Select(w => new WorkLoadManagementDto()
                {
                    CreatedAt = w.CreatedAt,
                    CreatedByID = w.CreatedByID,
                    Id = w.Id,
                    AppModuleId = w.AppModuleId,
                    RoleId = w.RoleId,
                    PayerTypeId = w.WorkLoadManagementRuleDetails.Where(d => d.ClaimConfigurationRuleField.FieldName.ToLower() == "payer type").Select(d => d.ClaimConfigurationRuleFieldValueId ?? Guid.Empty).FirstOrDefault(),
                    UpdatedAt = w.UpdatedAt,
                    UpdatedByID = w.UpdatedByID,
                    WorkLoadManagementRuleDetails = w.WorkLoadManagementRuleDetails.Select(d => new WorkLoadManagementRuleDetailsDto()
                    {
                        ClaimConfigurationRuleField = new EmbeddedValueDto() { Id = d.ClaimConfigurationRuleField.Id, Value = d.ClaimConfigurationRuleField.FieldName },
                        ClaimConfigurationRuleFieldValue = d.ClaimConfigurationRuleFieldValue == null ? null : new EmbeddedValueDto() { Id = d.ClaimConfigurationRuleFieldValue.Id, Value = d.ClaimConfigurationRuleFieldValue.FieldValue },
                        Operation = d.Operation,
                        LogicalOperator = d.LogicalOperator,
                        MaxRangeValue = d.MaxRangeValue,
                        MinRangeValue = d.MinRangeValue,
                        OtherFieldValue = d.OtherFieldValue,
                    }).ToList()
                }).ToListAsync();
        }
        /// <summary>
        /// Returns the count of rows written by SaveChanges, or 0 when any step throws. An unknown
        /// id or module leaves the id list empty, so nothing is removed and the count is 0.
        /// </summary>
        public async Task<int> DeleteFileUploadHistoryAndAllClaims(Guid id, Guid appModuleId)
        {
            int Save_ = 0;
            try
            {
                var clam_History_ = _context.ClaimImportedHistory.Include(x => x.ImportedClaims).Where(c => c.AppModuleId == appModuleId && c.Id == id).FirstOrDefault();
                // The imported claim ids are de-duplicated, and the same list filters every
                // dependent table by ClaimId and the Claims table by its own Id.
                var claimIdList = clam_History_?.ImportedClaims.Select(p => p.ImportedClaimId)
                .Distinct()
                .ToList() ?? new List<Guid?>();

                //Remove Note 
                var _Note = _context.Notes.Where(p => claimIdList.Contains(p.ClaimId)).ToList();
                // Each dependent set is loaded and only marked for removal. Nothing reaches the
                // database until the SaveChanges call further down.
                if (_Note.Any())
                {
                    _context.Notes.RemoveRange(_Note);
                }
                //Remove Service Line 
                var _ServiceLine = _context.ServiceLines.Where(p => claimIdList.Contains(p.ClaimId)).ToList();
                if (_ServiceLine.Any())
                {
                    _context.ServiceLines.RemoveRange(_ServiceLine);
                }

                //Remove Claim Assignment 
                var _ClaimAssignments = _context.ClaimAssignments.Where(p => claimIdList.Contains(p.ClaimId)).ToList();
                if (_ClaimAssignments.Any())
                {
                    _context.ClaimAssignments.RemoveRange(_ClaimAssignments);
                }
                //Remove Remark 
                var _Remarks = _context.Remarks.Where(p => claimIdList.Contains(p.ClaimId)).ToList();
                if (_Remarks.Any())
                {
                    _context.Remarks.RemoveRange(_Remarks);
                }
                //Remove User Completed Claim 
                var _UserCompletedClaim = _context.UserCompletedClaims.Where(p => claimIdList.Contains(p.ClaimId)).ToList();
                if (_UserCompletedClaim.Any())
                {
                    _context.UserCompletedClaims.RemoveRange(_UserCompletedClaim);
                }
                // Remove Claim Follow-Up Assignment
                var _ClaimFollowupsAssignment = _context.ClaimFollowUpAssignments.Where(p => claimIdList.Contains(p.ClaimId)).ToList();
                if (_ClaimFollowupsAssignment.Any())
                {
                    _context.ClaimFollowUpAssignments.RemoveRange(_ClaimFollowupsAssignment);
                }
                // Remove Claim Documents
                var _ClaimDocument = _context.ClaimDocuments.Where(p => claimIdList.Contains(p.ClaimId)).ToList();
                if (_ClaimDocument.Any())
                {
                    _context.ClaimDocuments.RemoveRange(_ClaimDocument);
                }
                // Claims are matched on their primary key, so an imported claim id is treated as
                // the Claim.Id it produced.
                var _Claims = _context.Claims.Where(p => claimIdList.Contains(p.Id)).ToList();
                if (_Claims.Any())
                {
                    // Transfer history rows are found through the ids of claims that actually
                    // exist, not the raw imported list.
                    var claimIds = _Claims.Select(x => x.Id).ToList();

                    // Find all ClaimTransferHistory associated with the Claims
                    var claimTransferHistories = _context.ClaimTransferHistory
                                                         .Where(x => claimIds.Contains(x.ClaimId));

                    // Remove all ClaimTransferHistory associated with the Claims
                    _context.ClaimTransferHistory.RemoveRange(claimTransferHistories);
                    // Remove Claim
                    _context.Claims.RemoveRange(_Claims);
                }
                // Remove Imported Claim
                var _ImportedClaims = _context.ImportedClaims.Where(p => claimIdList.Contains(p.ImportedClaimId))
                    .ToList();
                // Import records are matched on ImportedClaimId, the same ids read from the
                // history, and the history row itself is removed last.
                if (_ImportedClaims.Any())
                {
                    _context.ImportedClaims.RemoveRange(_ImportedClaims);
                }
                if (clam_History_ != null)
                {
                    _context.ClaimImportedHistory.Remove(clam_History_);
                }
                // All removals staged above are written together by this single call.
                Save_ = _context.SaveChanges();
                return Save_;
            }
            catch (Exception)
            {
                // The exception is logged without its message and swallowed. Save_ is still 0, so
                // the caller gets 0 as the failure signal.
                _logger.LogError("ClaimRepository > AssignClaimToUsersAsync");
            }
            return Save_;

        }

        /// <summary>
        /// Thin pass-throughs to the context so callers can save, retry through the provider's
        /// execution strategy, or open an explicit transaction without touching the DbContext
        /// directly.
        /// </summary>
        public async Task SaveChangesAsync() => await _context.SaveChangesAsync();
        public IExecutionStrategy CreateExecutionStrategy() => _context.Database.CreateExecutionStrategy();
        public async Task<IDbContextTransaction> BeginTransactionAsync() => await _context.Database.BeginTransactionAsync();
        /// <summary>
        /// Builds rule flags from the claim's raw text fields. A null claim yields a
        /// ClaimConfigRules with default values. POS 21, 22, 23 or 24 after trimming sets IsPos.
        /// Division and payer type are compared lowercased and trimmed, so " NSA " maps to
        /// PayerTypeEnum.NSA. Unrecognized values leave the defaults in place.
        /// </summary>
        private ClaimConfigRules GetClaimConfigRuleFromClaim(Claim claim)
        {
            ClaimConfigRules rules = new ClaimConfigRules();
            if (claim != null)
            {
                if (claim.POS.Trim() == "21" || claim.POS.Trim() == "22" || claim.POS.Trim() == "23" || claim.POS.Trim() == "24")
                {
                    rules.IsPos = true;
                }
                switch (claim.PracticeDivision.ToLower().Trim())
                {
                    case "d1":
                        rules.PracticeDivision = PracticeDivisionEnum.D1;
                        break;
                    case "d2":
                        rules.PracticeDivision = PracticeDivisionEnum.D2;
                        break;
                    default:
                        break;
                }
                switch (claim.PayerType.ToLower().Trim())
                {
                    case "commercial":
                        rules.PayerType = PayerTypeEnum.Commercial;
                        break;
                    case "nsa":
                        rules.PayerType = PayerTypeEnum.NSA;
                        break;
                    case "litigation":
                        rules.PayerType = PayerTypeEnum.Litigation;
                        break;
                    case "mva":
                        rules.PayerType = PayerTypeEnum.MVA;
                        break;
                    case "wc":
                        rules.PayerType = PayerTypeEnum.WC;
                        break;
                    case "arbitration":
                        rules.PayerType = PayerTypeEnum.Arbitration;
                        break;
                    default:
                        break;
                }
            }



            return rules;
        }
        
        /// <summary>
        /// Adds one claim to the record's totals, and does nothing when payerTypeList is empty. A
        /// claim counts as identified only if it has a non-empty PayerTypeId and its division is d1
        /// with isInsARD1 set, or d2 with isInsARD2 set. Every other claim goes to the unidentified
        /// count and balance.
        /// </summary>
        private void SetImportedClaimsCount(InsuranceARRecords insARRecord, Claim claim, List<ClaimConfigurationRuleField> payerTypeList, bool isInsARD1, bool isInsARD2)
        {
            try
            {
                bool isnew = false;
                if (payerTypeList.Any())
                {
                    if ((claim.PayerTypeId ?? Guid.Empty) != Guid.Empty && ((isInsARD1 && claim.PracticeDivision.ToLower() == "d1") || (isInsARD2 && claim.PracticeDivision.ToLower() == "d2")))
                    {
                        // The payer type name is resolved from the values of the first field in
                        // payerTypeList, looked up by the claim's PayerTypeId.
                        var rule = payerTypeList.FirstOrDefault()?.ClaimConfigurationRuleFieldValues.FirstOrDefault(p => p.Id == claim.PayerTypeId);
                        // Entries in RuleList are matched by case-insensitive name, so each payer
                        // type gets one RuleDto. For example, two NSA claims with payments of 100
                        // and 50 give one entry with count 2 and balance 150, and the record's
                        // totals rise by 2 and 150.
                        var findrule = insARRecord.RuleList.Find(p => p.Name.ToLower() == rule.FieldValue.ToLower());
                        if (findrule == null)
                        {
                            isnew = true;
                            findrule = new RuleDto();
                        }
                        findrule.Id = rule.Id;
                        findrule.Name = rule.FieldValue;
                        insARRecord.TotalImportedClaims += 1;
                        insARRecord.TotalImportedClaimsBalance += claim.TotalPayment.ToDecimal();
                        findrule.TotalClaimsBalance += claim.TotalPayment.ToDecimal();
                        findrule.TotalClaimsCount += 1;
                        // A new RuleDto is appended only after its totals are set, so a failure
                        // earlier in the block leaves RuleList unchanged.
                        if (isnew)
                        {
                            insARRecord.RuleList.Add(findrule);
                        }
                    }
                    else
                    {
                        insARRecord.TotalUnidentifiedClaims += 1;
                        insARRecord.TotalUnidentifiedClaimsBalance += claim.TotalPayment.ToDecimal();
                    }

                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the inner message when there is one, and swallowed,
                // so the import continues with this claim's totals possibly not added.
                _logger.LogError("ClaimRepository > SetImportedCLaimsCount.");
                _logger.LogError(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// Looks up by the integer ClaimID column, not the Guid key, limited to the current tenant
        /// through FilterByTenant. Returns null when no claim matches.
        /// </summary>
        public async Task<Claim> GetClaimsByClaimIdAsync(int claimId)
        {
          return  await _context.Claims.Where(claim => claim.ClaimID == claimId).FilterByTenant(_tenantResolver).FirstOrDefaultAsync();
        }
    }
}
