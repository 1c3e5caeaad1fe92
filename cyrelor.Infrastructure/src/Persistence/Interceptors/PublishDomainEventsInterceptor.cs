/*
 * Publishes the domain events held by tracked entities through MediatR whenever EF Core is about
 * to save. Both save paths collect every event from entities implementing IHasDomainEvents, clear
 * them on the entities, then publish them one by one before the base save runs, so handlers see
 * the state before the write.
 */
using cyrelor.Domain.Extensions;
using cyrelor.Domain.Interfaces;

namespace cyrelor.Infrastructure.Persistence.Interceptors;

using Microsoft.EntityFrameworkCore.Diagnostics;
using MediatR;
using Microsoft.EntityFrameworkCore;

public class PublishDomainEventsInterceptor : SaveChangesInterceptor
{
    private readonly IPublisher _mediator;

    public PublishDomainEventsInterceptor(IPublisher mediator)
    {
        _mediator = mediator;
    }
    
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // The sync save path blocks on the async publish, so it waits until every handler has
        // finished.
        PublishDomainEvents(eventData.Context).GetAwaiter().GetResult();
        
        
        
        return base.SavingChanges(eventData, result);
    }

    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = new CancellationToken())
    {
        await PublishDomainEvents(eventData.Context);

        return await base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private async Task PublishDomainEvents(DbContext dbContext)
    {
        if (dbContext is null) return;

        // The lists are materialised with ToList before clearing, because reading DomainEvents
        // lazily after ClearDomainEvents would find nothing to publish.
        List<IHasDomainEvents> entities = dbContext.ChangeTracker
            .Entries<IHasDomainEvents>()
            .Where(entry => entry.Entity.DomainEvents.Any())
            .Select(entry => entry.Entity)
            .ToList();

        List<IDomainEvent> domainEvents = entities.SelectMany(entry => entry.DomainEvents).ToList();

        foreach (IHasDomainEvents entity in entities)
        {
            // Events are cleared before publishing, so a handler that triggers another save on
            // this context will not have these same events collected and published again.
            entity.ClearDomainEvents();
        }
        
        foreach (IDomainEvent domainEvent in domainEvents)
        {
            // Events are awaited one at a time in the order collected; a throwing handler stops
            // the rest and the save.
            await _mediator.Publish(domainEvent);
        }
    }
}
