/*
 * Stamps audit timestamps in UTC on tracked IAuditableEntity rows just before EF Core saves them.
 * Both the sync and async SavingChanges overrides call the same Stamp method, then hand off to the
 * base interceptor.
 */
using cyrelor.Domain.Extensions;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Infrastructure.Persistence.Interceptors;

using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore;

public class CreateOrUpdateAuditableEntitiesInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// Stamps audit times in UTC just before EF Core writes the changes, on the sync and the async
    /// save path alike.
    /// </summary>
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = new CancellationToken())
    {
        Stamp(eventData.Context);
        return await base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void Stamp(DbContext? context)
    {
        // A save event can carry no context; then nothing is stamped and the save proceeds.
        if (context is null)
            return;

        foreach (EntityEntry<IAuditableEntity> entry in context.ChangeTracker.Entries<IAuditableEntity>())
        {

            // Only Added entries get CreatedAt and only Modified entries get UpdatedAt; a modified
            // row keeps its CreatedAt, and Deleted or Unchanged rows are left alone. Each entry
            // reads DateTime.UtcNow separately, so rows in one save can differ slightly.
            if (entry.State == EntityState.Added)
                entry.Property(nameof(IAuditableEntity.CreatedAt)).CurrentValue = DateTime.UtcNow;

            if (entry.State == EntityState.Modified)
                entry.Property(nameof(IAuditableEntity.UpdatedAt)).CurrentValue = DateTime.UtcNow;
                
        }
    }
}
