using cyrelor.Domain.Extensions;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Infrastructure.Persistence.Interceptors;

using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore;

public class CreateOrUpdateAuditableEntitiesInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// Stamps audit times in UTC just before EF Core writes the changes. Only the async save path
    /// is overridden here.
    /// </summary>
    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = new CancellationToken())
    {
        DbContext? context = eventData.Context;

        if (context is null)
            return await base.SavingChangesAsync(eventData, result, cancellationToken);

        foreach (EntityEntry<IAuditableEntity> entry in context.ChangeTracker.Entries<IAuditableEntity>())
        {

            // Only CreatedAt is set on insert, so UpdatedAt keeps whatever the entity holds.
            if (entry.State == EntityState.Added)
                entry.Property(nameof(IAuditableEntity.CreatedAt)).CurrentValue = DateTime.UtcNow;

            // Applies to any modified tracked entity, including one whose only change is a
            // navigation or shadow property.
            if (entry.State == EntityState.Modified)
                entry.Property(nameof(IAuditableEntity.UpdatedAt)).CurrentValue = DateTime.UtcNow;
                
        }


        return await base.SavingChangesAsync(eventData, result, cancellationToken);
    }
}
