/*
 * Stores appeals through an Entity Framework Core context, scoping lookups and soft deletes to the
 * tenant the tenant provider reports. CreateAppeal runs inside the context's execution strategy
 * and a transaction. It locks the Appeals table and derives the next confirmation number from the
 * most recently created appeal. It then adds the appeal with its details, additional information
 * and required documents in one SaveChanges before committing. Add and Update save at once, while
 * the range and remove operations throw NotSupportedException.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Repositories.AppealManagement;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using System.Threading.Tasks;

namespace cyrelor.Infrastructure.Data.Repositories.AppealManagement
{
    public class AppealRepository(DatabaseContext context, IWorkloadRepository workloadRepository, ILogger<LocalStorageService> logger, ITenantProvider tenantProvider) 
    : IAppealRepository, IDisposable
    {
        private readonly DatabaseContext _context = context;
        private readonly ITenantProvider _tenantProvider = tenantProvider;
        public void Add(Appeal entity)
        {
            _context.Appeals.Add(entity);
            _context.SaveChanges();
        }

        public void AddRange(IEnumerable<Appeal> entities)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds CONF-{payerType}-{sequence}, where the sequence is one more than the number after
        /// the last hyphen of the previous number, or 1 when there is none or that tail does not
        /// parse. For example, previous CONF-X-000041 with payer type Y gives CONF-Y-000042, so the
        /// sequence continues across payer types. D6 only sets a minimum width, so 1000000 prints
        /// with seven digits.
        /// </summary>
        private static string GenerateConfirmationNumber(string lastConfirmationNumber, string payerType)
        {
            // Default sequence if no existing number
            int sequence = 1;

            if (!string.IsNullOrEmpty(lastConfirmationNumber))
            {
                var parts = lastConfirmationNumber.Split('-');
                if (int.TryParse(parts.Last(), out int lastSeq))
                {
                    sequence = lastSeq + 1;
                }
            }

            string paddedSequence = sequence.ToString("D6");

            return $"CONF-{payerType}-{paddedSequence}";
        }

        public async Task<Appeal> CreateAppeal(Appeal appeal)
        {
            // The user transaction is opened inside the strategy's delegate, so a retrying
            // strategy can replay the whole unit.
            var executionStrategy = _context.Database.CreateExecutionStrategy();

            await executionStrategy.ExecuteAsync(async () =>
            {
                using var transaction = await _context.Database.BeginTransactionAsync();

                try
                {
                    // Appeals made at the same time wait here in turn, so each reads the
                    // confirmation number that the one before it saved.
                    await _context.Database.ExecuteSqlRawAsync("LOCK TABLE \"Appeals\" IN SHARE ROW EXCLUSIVE MODE");

                    var template = _context.AppealTemplates
                .Where(ap => ap.Id == appeal.TemplateId)
                .FirstOrDefault();

                    // A missing template or payer type row makes a dereference below throw, which
                    // rolls the transaction back.
                    var payerTypeId = template!.PayerTypeId;
                    var payerType = await _context.ClaimConfigurationRuleFieldValues
                    .FirstOrDefaultAsync(x => x.Id == payerTypeId);

                    // This query adds no tenant or IsDeleted filter of its own, so the number
                    // continues from whichever appeal was created last.
                    var lastAppeal = _context.Appeals
                    .OrderByDescending(x => x.CreatedAt)
                    .FirstOrDefault();

                    string lastAppealNumber = lastAppeal?.ConfirmationNumber ?? string.Empty;

                    appeal.ConfirmationNumber = GenerateConfirmationNumber(lastAppealNumber, payerType!.FieldValue);
                    appeal.FollowUpDate = DateTime.UtcNow.AddDays(30);

                    var savedAppeal = await _context.Appeals.AddAsync(appeal);

                    // savedAppeal.Entity is the same appeal instance, so its Id is copied onto
                    // each child's foreign key. AppealDetails and AdditionalInformation must be
                    // non-null or this throws and rolls back.
                    appeal.AppealDetails.AppealId = savedAppeal.Entity.Id;
                    await _context.AppealDetails.AddAsync(appeal.AppealDetails);

                    appeal.AdditionalInformation.AppealId = savedAppeal.Entity.Id;
                    await _context.AdditionalAppealInformation.AddAsync(appeal.AdditionalInformation);

                    foreach (var doc in appeal.RequiredDocuments)
                    {
                        doc.AppealId = savedAppeal.Entity.Id;
                    }
                    
                    await _context.AppealDocuments.AddRangeAsync(appeal.RequiredDocuments);

                    // Nothing is written until this save. Committing ends the transaction, which
                    // releases the table lock.
                    await _context.SaveChangesAsync();

                    await transaction.CommitAsync();
                }
                catch (Exception)
                {
                    // The exception is rethrown after rollback so the execution strategy can
                    // decide whether to retry.
                    await transaction.RollbackAsync();
                    throw;
                }
            });

            // The caller gets back the instance it passed in, now carrying its confirmation
            // number, follow-up date and Id.
            return appeal;
           
        }

        /// <summary>
        /// Returns false when no appeal with this id belongs to the current tenant; otherwise it
        /// sets IsDeleted and saves. An already-deleted appeal still matches and returns true.
        /// </summary>
        public async Task<bool> DeleteAppeal(Guid id)
        {
            var appeal = await _context.Appeals
                .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == _tenantProvider.GetCurrentTenantId());

            if (appeal != null)
            {
                appeal.IsDeleted = true;
                _context.Appeals.Update(appeal);
                await _context.SaveChangesAsync();
                return true;
            }
            return false;
        }

        private bool _disposedValue = false;
        /// <summary>
        /// Only sets the disposed flag; nothing else is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposedValue)
            {
                this._disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns null for an unknown id, another tenant's appeal or a soft-deleted one. It loads
        /// the claim's service lines and notes, the script and its creator, documents and
        /// additional information.
        /// </summary>
        public async Task<Appeal?> GetByIdAsync(Guid id, bool readOnly = false)
        {
            var appeal = await _context.Appeals
                .Where(x => x.Id == id && !x.IsDeleted && x.TenantId == _tenantProvider.GetCurrentTenantId())
                .Include(x => x.ClaimForAppeal)
                    .ThenInclude(x => x.ServiceLines)
                .Include(x => x.ClaimForAppeal)
                    .ThenInclude(n => n.Notes)
                .Include(x => x.AppealDetails)
                    .ThenInclude(x => x.AppealScript)
                    .ThenInclude(x => x.CreatedBy)
                .Include(x => x.RequiredDocuments)
                .Include(x => x.AdditionalInformation)
                .FirstOrDefaultAsync();

            return appeal;
        }

        public void Remove(Appeal entity)
        {
            throw new NotSupportedException();
        }

        public void RemoveRange(IEnumerable<Appeal> entities)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Saves immediately, so each call is its own round trip.
        /// </summary>
        public void Update(Appeal entity)
        {
            _context.Appeals.Update(entity);
            _context.SaveChanges();
        }

        public void UpdateRange(IEnumerable<Appeal> entities)
        {
            throw new NotSupportedException();
        }
    }
}
