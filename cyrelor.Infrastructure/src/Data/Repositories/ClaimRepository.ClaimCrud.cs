/*
 * Reads, updates and deletes claims of the current tenant, and stages claim changes on the shared
 * database context. Each lookup also filters by tenant, either by comparing TenantId or through
 * FilterByTenant. UpdateClaimAsync and DeleteClaimAsync save at once, while Add, Update, Remove
 * and their range forms only stage changes until a caller saves the context.
 */
using Ardalis.GuardClauses;
using Microsoft.EntityFrameworkCore;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Infrastructure.Data.Context;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;

namespace cyrelor.Infrastructure.Data.Repositories
{
    public partial class ClaimRepository : IClaimRepository
    {
        // The other parts name the constructor's services differently; these are those names.
        private DatabaseContext _context => _dbContext;
        private DatabaseContext _Context => _dbContext;
        /// <summary>
        /// Each alias only reads its underlying field on every access, so all the names share one
        /// instance and none can be assigned separately.
        /// </summary>
        private ITenantProvider _tenantResolver => _tenantProvider;
        private ITenantProvider _tenantInfo => _tenantProvider;
        private ITenantProvider _currentTenantService => _tenantProvider;
        private ITenantProvider _dbTenant => _tenantProvider;
        private ILogger<ClaimRepository> _Logger => _logger;
        private ICurrentUserProvider _currentUserService => _currentUserProvider;

        // Moved from ClaimRepository.RulesListAndDisposition.cs, whose other members are written against another code base.
        /// <summary>
        /// Loads one claim with its status, reason, steps, department, service lines, notes and
        /// assignments. A claim of another tenant is never returned. An unknown id or a foreign
        /// tenant gives null.
        /// </summary>
        public async Task<Claim> GetClaimById(Guid id)
        {
            // Id and tenant are matched in one query, and the includes bring the related rows
            // along, so callers can read service lines, notes and assignments without further
            // queries.
            return _context.Claims
                                  .Include(clm => clm.ClaimConfigurationStatus)
                                  .Include(clm => clm.ClaimConfigurationReason)
                                  .Include(clm => clm.ResolutiveStep)
                                  .Include(clm => clm.TransferredDepartment)
                                  .Include(clm => clm.ServiceLines)
                                  .Include(clm => clm.Notes)
                                  .Include(clm => clm.ClaimFollowUpAssignment)
                                  .Include(clm => clm.ClaimAssignments)
                                  .Where(clm => clm.Id == id && clm.TenantId == _tenantProvider.GetCurrentTenantId()) 
                                  .FirstOrDefault();
        }

        public Task<Claim> GetClaimsByIdAsync(Guid id) => GetClaimById(id);

        public async Task<ICollection<Claim>> GetAllClaimsAsync()
        {
            // Loads the claims that pass FilterByTenant, with no related entities; no matches
            // gives an empty list, not null.
            return await _dbContext.Claims.FilterByTenant(_tenantProvider).ToListAsync();
        }

        public async Task UpdateClaimAsync(Claim claim)
        {
            // Update starts tracking the claim as modified and the save follows at once, unlike
            // Update further down, which only stages the change.
            _dbContext.Claims.Update(claim);
            await _dbContext.SaveChangesAsync();
        }

        public async Task UpdateClaimByIDAsync(Guid id)
        {
            // An unknown or filtered-out id leaves claim null and nothing is saved; a found claim
            // is tracked, so UpdateClaimAsync writes it back as modified.
            var claim = await _dbContext.Claims.FilterByTenant(_tenantProvider).Where(c => c.Id == id).FirstOrDefaultAsync();
            if (claim != null)
            {
                await UpdateClaimAsync(claim);
            }
        }

        public async Task DeleteClaimAsync(Guid id)
        {
            // The claim is looked up through the tenant filter first, so the dependent deletes
            // below never run for an id that is filtered out.
            var claim = await _dbContext.Claims.FilterByTenant(_tenantProvider).Where(c => c.Id == id).FirstOrDefaultAsync();
            if (claim != null)
            {
                // Its dependents go first, as DeleteFileUploadHistoryAndAllClaims removes them.
                _dbContext.Notes.RemoveRange(_dbContext.Notes.Where(p => p.ClaimId == id));
                _dbContext.ServiceLines.RemoveRange(_dbContext.ServiceLines.Where(p => p.ClaimId == id));
                _dbContext.ClaimAssignments.RemoveRange(_dbContext.ClaimAssignments.Where(p => p.ClaimId == id));
                _dbContext.Remarks.RemoveRange(_dbContext.Remarks.Where(p => p.ClaimId == id));
                _dbContext.UserCompletedClaims.RemoveRange(_dbContext.UserCompletedClaims.Where(p => p.ClaimId == id));
                _dbContext.ClaimFollowUpAssignments.RemoveRange(_dbContext.ClaimFollowUpAssignments.Where(p => p.ClaimId == id));
                _dbContext.ClaimDocuments.RemoveRange(_dbContext.ClaimDocuments.Where(p => p.ClaimId == id));
                _dbContext.ClaimTransferHistory.RemoveRange(_dbContext.ClaimTransferHistory.Where(p => p.ClaimId == id));
                // Imported claim rows are matched on ImportedClaimId rather than ClaimId.
                _dbContext.ImportedClaims.RemoveRange(_dbContext.ImportedClaims.Where(p => p.ImportedClaimId == id));
                _dbContext.Claims.Remove(claim);
                // The dependent removals and the claim's own removal go out in this one save,
                // which EF Core wraps in a single transaction by default.
                await _dbContext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// These only stage changes; nothing is written until SaveChanges or SaveChangesAsync is
        /// called on the context.
        /// </summary>
        public void Add(Claim entity) => _dbContext.Claims.Add(entity);
        public void AddRange(IEnumerable<Claim> entities) => _dbContext.Claims.AddRange(entities);
        public void Update(Claim entity) => _dbContext.Claims.Update(entity);
        public void UpdateRange(IEnumerable<Claim> entities) => _dbContext.Claims.UpdateRange(entities);
        public void Remove(Claim entity) => _dbContext.Claims.Remove(entity);
        public void RemoveRange(IEnumerable<Claim> entities) => _dbContext.Claims.RemoveRange(entities);

        /// <summary>
        /// With readOnly the claim comes back untracked, so edits to it are not saved unless it is
        /// attached again, for example through Update.
        /// </summary>
        public async Task<Claim?> GetByIdAsync(Guid id, bool readOnly = false)
        {
            return await (readOnly ? _dbContext.Claims.AsNoTracking() : _dbContext.Claims)
                .FilterByTenant(_tenantProvider).FirstOrDefaultAsync(c => c.Id == id);
        }
    }
}
