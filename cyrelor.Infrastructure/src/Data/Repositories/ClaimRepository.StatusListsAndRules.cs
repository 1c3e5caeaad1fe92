/*
 * Data access for claims, claim assignments, imported-claim records and claim configuration rules,
 * built on the shared _dbContext and scoped by FilterByTenant(_tenantProvider) on most queries.
 * The status-list methods share one pattern: a positive status gives null, and any other value
 * gives the current tenant's claims. Assignment and import helpers write rows and save at once.
 * Rule create and update run inside an execution strategy plus an explicit transaction, so a
 * failure rolls back and is rethrown. Rule deletion removes details before the parent in two
 * separate saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.RolePermissionAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;

namespace cyrelor.Infrastructure.Data.Repositories
{
	public partial class ClaimRepository : IClaimRepository
	{
		/// <summary>
		/// A positive status returns null without querying; zero or negative loads every tenant
		/// claim, eagerly including assignments and each assigned user, which the other list
		/// methods here do not load.
		/// </summary>
		public async Task<ICollection<Claim>> GetNSAClaims(int nsaClaimStatus)
		{
			if (nsaClaimStatus > 0)
				return null;

			return await _dbContext.Claims
				.Include(x => x.ClaimAssignments)
				.ThenInclude(p => p.AssignedUser)
				.FilterByTenant(_tenantProvider)
				.ToListAsync();

		}

		public async Task<ICollection<Claim>> GetNSAClaimsByFilter(string searchTerm, int nsaClaimStatus)
		{
			if (nsaClaimStatus > 0)
				return null;

			return await _dbContext.Claims
				.FilterByTenant(_tenantProvider)
				.ToListAsync();
		}

		public async Task<ICollection<Claim>> GetLitigationClaims(int litigationClaimStatus)
		{
			if (litigationClaimStatus > 0)
				return null;

			return await _dbContext.Claims
				.FilterByTenant(_tenantProvider)
				.ToListAsync();
		}

		public async Task<ICollection<Claim>> GetLitigationClaimsByFilter(string searchTerm, int litigationClaimStatus)
		{
			if (litigationClaimStatus > 0)
				return null;

			return await _dbContext.Claims
				.FilterByTenant(_tenantProvider)
				.ToListAsync();
		}

		public async Task<ICollection<Claim>> GetApprovalClaims(int approvalClaimStatus)
		{
			if (approvalClaimStatus > 0)
				return null;

			return await _dbContext.Claims
				.FilterByTenant(_tenantProvider)
				.ToListAsync();
		}

		public async Task<ICollection<Claim>> GetApprovalClaimsByFilter(string searchTerm, int approvalClaimStatus)
		{
			if (approvalClaimStatus > 0)
				return null;

			return await _dbContext.Claims
				.FilterByTenant(_tenantProvider)
				.ToListAsync();
		}

		public async Task<ICollection<Claim>> GetClientIntervnetionClaims(int clientInterventionClaimStatus)
		{
			if (clientInterventionClaimStatus > 0)
				return null;

			return await _dbContext.Claims
				.FilterByTenant(_tenantProvider)
				.ToListAsync();
		}

		public async Task<ICollection<Claim>> GetClientIntervnetionClaimsByFilter(string searchTerm, int clientInterventionClaimStatus)
		{
			if (clientInterventionClaimStatus > 0)
				return null;

			return await _dbContext.Claims
				.FilterByTenant(_tenantProvider)
				.ToListAsync();
		}

		/// <summary>
		/// Loads one claim with its status, reason, resolutive step, transferred department and
		/// notes; returns null when the id is unknown or belongs to another tenant.
		/// </summary>
		public async Task<Claim> GetClaimDetails(Guid claimId)
		{
			return await _dbContext.Claims
				.Include(x => x.ClaimConfigurationStatus)
				.Include(c => c.ClaimConfigurationReason)
				.Include(c => c.ResolutiveStep)
				.Include(clm => clm.TransferredDepartment)
				.Include(c => c.Notes)
				.FilterByTenant(_tenantProvider)
				.Where(c => c.Id == claimId)
				.FirstOrDefaultAsync();
		}

		/// <summary>
		/// Only sets disposedValue, so calling it again has no further effect.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				disposedValue = true;
			}
		}

		public async Task<ICollection<Claim>> GetClaimAssignments()
		{
			return await _dbContext.Claims
				.FilterByTenant(_tenantProvider)
				.ToListAsync();
		}

		public async Task<ICollection<Claim>> GetClaimAssignmentsByFilter()
		{
			return await _dbContext.Claims
				.FilterByTenant(_tenantProvider)
				.ToListAsync();
		}

		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Adds every assignment in the list and saves them in one SaveChangesAsync call, so they
		/// are written together.
		/// </summary>
		public async Task AddClaimAssignmentAsync(List<ClaimAssignment> claimAssignmentList)
		{
			await _dbContext.ClaimAssignments.AddRangeAsync(claimAssignmentList);
			await _dbContext.SaveChangesAsync();
		}

		/// <summary>
		/// Returns the number of rows written, or 0 if any step throws, because the catch logs the
		/// error instead of rethrowing it.
		/// </summary>
		public async Task<int> AssignClaimToUserAsync(Guid claimId, Guid userId, Guid moduleId)
		{

			var rowsEffected = 0;
			try
			{
				// Step 1: Find the existing record
				var claim = await _dbContext.Claims.FilterByTenant(_tenantProvider).Where(c => c.Id == claimId).FirstOrDefaultAsync();
				// When a claim has several assignments, only the first one the query returns is
				// changed.
				var claimAssignment = await _dbContext.ClaimAssignments.Where(clm => clm.ClaimId == claimId).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();

				if (claimAssignment != null)
				{
					// Step 2: Update the properties
					claimAssignment.AssignedUserId = userId;
					claimAssignment.AppModuleId = moduleId;

					// Step 3: Save the changes
					rowsEffected = await _dbContext.SaveChangesAsync();
				}
				else
				{
					// If no tenant claim matches claimId, claim is null, reading PayerTypeId
					// throws, and the catch makes the method return 0.
					var ca = new List<ClaimAssignment>();
					ca.Add(new ClaimAssignment
					{
						AssignedUserId = userId,
						ClaimId = claimId,
						CreatedAt = DateTime.UtcNow,
						ImportedBy = null,
						IsDeleted = false,
						AppModuleId = moduleId,
						PayerTypeId = claim.PayerTypeId ?? Guid.Empty
					});

					await AddClaimAssignmentAsync(ca);
					// The insert path reports 1 directly rather than using the save count.
					rowsEffected = 1;
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("ClaimRepository > AssignCLaimToUser");
				_logger.LogError(ex.InnerException?.Message ?? ex.Message);
			}
			return rowsEffected;
		}

		/// <summary>
		/// Returns null for a null or empty name; otherwise returns the first imported record with
		/// exactly that file name, searched without a tenant filter.
		/// </summary>
		public async Task<ImportedClaim> GetImportedClaimByFileName(string filename)
		{
			if (String.IsNullOrEmpty(filename))
			{
				return null;
			}
			return _dbContext.ImportedClaims.Where(x => x.ImportedFileName == filename).FirstOrDefault();
		}

		public async Task AddImportedClaimsAsync(List<ImportedClaim> importedClaimsList)
		{
			await _dbContext.ImportedClaims.AddRangeAsync(importedClaimsList);
			await _dbContext.SaveChangesAsync();
		}

		private async Task SaveClaimAssignment(List<ClaimAssignment> claimAssignments)
		{
		}

		/// <summary>
		/// Writes one history row for an import, then one ImportedClaim per record linked to it.
		/// Errors are only logged, so if the second save fails, the history row stays saved.
		/// </summary>
		private async Task SaveImportedClaims(InsuranceARRecords records, string fileName, string uploadedFileName, Guid appModuleId)
		{
			try
			{
				var claimImportedHistory = new ClaimImportedHistory
				{
					CreatedAt = DateTime.UtcNow,
					ImportedByID = records.ImportedById,
					ImportedClaimsCount = records.ImportedClaims.Count,
					ImportedFileName = fileName,
					UniqueFileName = uploadedFileName,
					AppModuleId = appModuleId
				};

				var result = await _dbContext.ClaimImportedHistory.AddAsync(claimImportedHistory);
				// Saving first guarantees result.Entity.Id is set before the child rows reference
				// it.
				await _dbContext.SaveChangesAsync();

				List<ImportedClaim> importedClaimsList = new List<ImportedClaim>();
				foreach (var claim in records.ImportedClaims)
				{
					importedClaimsList.Add(new ImportedClaim
					{
						CreatedAt = DateTime.UtcNow,
						ImportedByID = records.ImportedById,
						ImportedClaimId = claim.Id,
						ImportedFileName = fileName,
						UniqueFileName = uploadedFileName,
						AppModuleId = appModuleId,
						ClaimImportedHistoryId = result.Entity.Id

					});
				}
				await AddImportedClaimsAsync(importedClaimsList);
			}
			catch (Exception ex)
			{
				_logger.LogError("ClaimRepository > SaveImportedClaims");
				_logger.LogError(ex.InnerException?.Message ?? ex.Message);
			}
		}

		//CRUD operations for claim configuration rule.
		public async Task<int> AddClaimConfigurationRule(ClaimConfigurationRule claimConfigRule)
		{
			int rowsEffected = 0;
			// EF Core needs a user-started transaction to run inside the execution strategy, so
			// the whole block can be retried as one unit on transient failures.
			var strategy = _dbContext.Database.CreateExecutionStrategy();
			await strategy.ExecuteAsync(async () =>
			{
				using var transaction = await _dbContext.Database.BeginTransactionAsync();
				try
				{
					_dbContext.ClaimConfigurationRules.Add(claimConfigRule);
					rowsEffected = await _dbContext.SaveChangesAsync();
					await transaction.CommitAsync();
				}
				catch (Exception ex)
				{
					_logger.LogError(ex.InnerException?.Message ?? ex.Message);
					await transaction.RollbackAsync();
					// Rethrowing after rollback lets the strategy decide whether to retry and lets
					// the caller see the failure.
					throw;
				}
			});

			return rowsEffected;
		}
		/// <summary>
		/// Saves without a transaction and returns the number of rows SaveChangesAsync wrote.
		/// </summary>
		public async Task<int> AddClaimConfigurationRuleDetail(ICollection<ClaimConfigurationRuleDetail> claimConfigRuleDetail)
		{
			await _dbContext.ClaimConfigurationRuleDetails.AddRangeAsync(claimConfigRuleDetail);
			return await _dbContext.SaveChangesAsync();
		}

		/// <summary>
		/// Replaces a rule's text and its whole detail set in one transaction. If no tenant rule
		/// has that id, nothing is saved, the transaction is disposed without a commit, and the
		/// result is 0.
		/// </summary>
		public async Task<int> UpdateClaimConfigurationRule(ClaimConfigurationRuleDto claimConfigRule)
		{
			int rowsEffected = 0;
			var strategy = _dbContext.Database.CreateExecutionStrategy();
			await strategy.ExecuteAsync(async () =>
			{
				using var transaction = await _dbContext.Database.BeginTransactionAsync();
				try
				{
					ClaimConfigurationRule configurationRule = await _dbContext.ClaimConfigurationRules.FilterByTenant(_tenantProvider).Where(p => p.Id == claimConfigRule.Id).FirstOrDefaultAsync();

					if (configurationRule != null)
					{
						configurationRule.Rule = claimConfigRule.Rule;
						configurationRule.UpdateById = claimConfigRule.UpdateById;
						configurationRule.UpdatedAt = claimConfigRule.UpdatedAt;

						List<ClaimConfigurationRuleDetail> claimConfigurationRuleDetails = await _dbContext.ClaimConfigurationRuleDetails
							.Where(p => p.ClaimConfigurationRuleId == claimConfigRule.Id)
							.ToListAsync();
						// Existing details are deleted and rebuilt from the DTO rather than
						// matched and edited.
						_dbContext.ClaimConfigurationRuleDetails.RemoveRange(claimConfigurationRuleDetails);

						var claimConfigRuleDetails = new List<ClaimConfigurationRuleDetail>();

						foreach (var detail in claimConfigRule.ClaimConfigurationRuleDetail)
						{
							var ccrd = new ClaimConfigurationRuleDetail
							{
								ClaimConfigurationRuleFieldId = detail.ClaimConfigurationRuleFieldId,
								ClaimConfigurationRuleFieldValueId = detail.ClaimConfigurationRuleFieldValueId,
								ClaimConfigurationRuleId = detail.ClaimConfigurationRuleId,
								IsConditionStart = detail.IsConditionStart,
								IsConditionEnd = detail.IsConditionEnd,
								CreatedAt = DateTime.UtcNow,
								CreatedByID = claimConfigurationRuleDetails.Where(r => r.Id == detail.Id).Select(r => r.CreatedByID).FirstOrDefault(),
								LogicalOperator = detail.LogicalOperator,
								Operation = detail.Operation,
								DisplayOrder = detail.DisplayOrder,
								UpdatedByID = claimConfigRule.UpdateById
							};
							claimConfigRuleDetails.Add(ccrd);
						}
						_dbContext.ClaimConfigurationRuleDetails.AddRange(claimConfigRuleDetails);
						_dbContext.ClaimConfigurationRules.Update(configurationRule);

						// Example: 2 old details replaced by 3 new ones, plus the updated rule,
						// give 2 + 3 + 1 = 6 rows.
						var i = await _dbContext.SaveChangesAsync();
						rowsEffected = i;

						await transaction.CommitAsync();
					}
				}
				catch (Exception ex)
				{
					_logger.LogError(ex.InnerException?.Message ?? ex.Message);
					await transaction.RollbackAsync();
					throw;
				}
			});
			return rowsEffected;
		}

		/// <summary>
		/// Details are removed and saved before the parent rule. The return value comes only from
		/// the second save, so it is 1 when just the rule row is deleted.
		/// </summary>
		public async Task<int> DeleteClaimConfigurationRule(Guid id)
		{
			var claimConfigurationRule = await _dbContext.ClaimConfigurationRules.FilterByTenant(_tenantProvider).Where(p => p.Id == id).FirstOrDefaultAsync();
			List<ClaimConfigurationRuleDetail> claimConfigurationRuleDetails = await _dbContext.ClaimConfigurationRuleDetails
				.FilterByTenant(_tenantProvider)
				.Where(p => p.ClaimConfigurationRuleId == id)
				.ToListAsync();
			_dbContext.ClaimConfigurationRuleDetails.RemoveRange(claimConfigurationRuleDetails);
			await _dbContext.SaveChangesAsync();
			_dbContext.ClaimConfigurationRules.Remove(claimConfigurationRule);
			return await _dbContext.SaveChangesAsync();
		}
	}


}
