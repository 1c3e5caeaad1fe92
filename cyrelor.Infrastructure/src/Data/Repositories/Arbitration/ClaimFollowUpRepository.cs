/*
 * Stores claim follow-up records through an EF Core context, scoping deletes and id lookups to the
 * tenant that the tenant provider reports. Creation runs inside the context's execution strategy
 * and an explicit transaction. It finds the payer type through the linked template, derives the
 * next confirmation number from the most recently created follow-up, and adds the follow-up and
 * its documents before one save and commit. Deletion only sets a flag, and id lookups skip flagged
 * rows while loading the claim's service lines and notes plus the documents. Add and Update save
 * immediately.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using cyrelor.Domain.Entities.Arbitration;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Repositories;
using cyrelor.Domain.Repositories.Arbitration;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;


namespace cyrelor.Infrastructure.Data.Repositories.Arbitration;

public class ClaimFollowUpRepository : IClaimFollowupRepository
{
    private readonly DatabaseContext? _context;
    private readonly ITenantProvider _tenantProvider;
    private bool _disposedValue;

    public ClaimFollowUpRepository(DatabaseContext context, 
        IWorkloadRepository workloadRepository, ILogger<LocalStorageService> logger, 
        ITenantProvider tenantProvider)
    {
        _context = context;
        _tenantProvider = tenantProvider;
    }

    public void Add(ClaimFollowUp entity)
    {
        _context.ClaimFollowUps.Add(entity);
        _context.SaveChanges();
    }

    public void AddRange(IEnumerable<ClaimFollowUp> entities)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Builds the next number by parsing the text after the last hyphen of the previous number,
    /// adding one and zero-padding to six digits. An empty previous number or a non-numeric tail
    /// starts again at 1. Example: "CONF-X-000041" with payer type "Y" gives "CONF-Y-000042".
    /// </summary>
    private static string GenerateConfirmationNumber(string lastConfirmationNumber, string payerType)
    {
        int nextNumber = 1;
        
        if (!string.IsNullOrEmpty(lastConfirmationNumber))
        {
            string[] parts = lastConfirmationNumber.Split('-');
            if (int.TryParse(parts.Last(), out int lastNumber)) nextNumber = lastNumber + 1;
        }
        
        string formattedNumber = nextNumber.ToString("D6");  
        return $"CONF-{payerType}-{formattedNumber}";
    }


    public async Task<ClaimFollowUp> CreateClaimFollowUp(ClaimFollowUp ClaimFollowUp)
    {
        // The transaction is opened inside the lambda because an execution strategy may run the
        // whole lambda again, and each run then gets its own transaction.
        await _context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Get payer type for confirmation number
                var payerTypeId = _context.ArbitrationLitigationTemplates
                    .Where(ap => ap.Id == ClaimFollowUp.ArbitrationLitigationTemplateId).FirstOrDefault().PayerTypeId;
                var payerType = await _context.ClaimConfigurationRuleFieldValues
                    .FirstOrDefaultAsync(x => x.Id == payerTypeId);


                // Get last confirmation number
                string lastConfirmationNumber = _context.ClaimFollowUps
                    .OrderByDescending(x => x.CreatedAt)
                    .FirstOrDefault()?.ConfirmationNumber ?? string.Empty;

                // Generate new confirmation number
                ClaimFollowUp.ConfirmationNumber = GenerateConfirmationNumber(lastConfirmationNumber, payerType.FieldValue);

                // First add the ClaimFollowUp to get its ID
                var addedClaimFollowUp = _context.ClaimFollowUps.Add(ClaimFollowUp);

                // Set the ClaimFollowUp ID for each document
                foreach (var document in ClaimFollowUp.ClaimFollowUpDocuments)
                {
                    // Copies the Id held by the tracked entry onto each document, linking the
                    // documents to this follow-up before the single save below.
                    document.ClaimFollowUpId = addedClaimFollowUp.Entity.Id;
                }

                // Add all documents
                await _context.ClaimFollowUpDocuments.AddRangeAsync(ClaimFollowUp.ClaimFollowUpDocuments);

                // One save writes the follow-up and its documents together. The commit happens
                // only after that save succeeds, and any failure rolls back and rethrows the
                // original exception.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                throw;
            }
        });

        return ClaimFollowUp;
    }


    /// <summary>
    /// Returns false when no follow-up with this id exists for the current tenant. Otherwise it
    /// sets IsDeleted instead of removing the row, so GetByIdAsync no longer finds it.
    /// </summary>
    public async Task<bool> DeleteClaimFollowUp(Guid id)
    {
        var existing = await _context.ClaimFollowUps
            .Where(x => x.Id == id && x.TenantId == _tenantProvider.GetCurrentTenantId())
            .FirstOrDefaultAsync();

        if (existing is not null)
        {
            existing.IsDeleted = true;
            _context.ClaimFollowUps.Update(existing);

            await _context.SaveChangesAsync();
            return true;
        }

        return false;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            _disposedValue = true;
        }
    }

    void IDisposable.Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns null when the id is missing, soft-deleted or owned by another tenant.
    /// </summary>
    public async Task<ClaimFollowUp> GetByIdAsync(Guid id, bool readOnly = false)
    {
        return await _context.ClaimFollowUps
            .Where(x => x.Id == id && !x.IsDeleted && x.TenantId == _tenantProvider.GetCurrentTenantId())
            .Include(x => x.Claim)
            .ThenInclude(x => x.ServiceLines)
            .Include(x => x.Claim)
            .ThenInclude(n => n.Notes)
            .Include(x => x.ClaimFollowUpDocuments)
            .FirstOrDefaultAsync();
    }

    public void Remove(ClaimFollowUp entity)
    {
        throw new NotImplementedException();
    }

    public void RemoveRange(IEnumerable<ClaimFollowUp> entities)
    {
        throw new NotImplementedException();
    }

    public void Update(ClaimFollowUp entity)
    {
        _context.ClaimFollowUps.Update(entity);
        _context.SaveChanges();
    }

    public void UpdateRange(IEnumerable<ClaimFollowUp> entities)
    {
        throw new NotImplementedException();
    }
}
