/*
 * Supplies the identity, tenant, audit timestamps, soft-delete flag and pending domain-event list
 * that the entities below inherit. Events are appended through AddDomainEvent, exposed read-only
 * through DomainEvents, and stay queued until ClearDomainEvents is called. Every instance gets a
 * fresh Id and a UTC creation time when it is constructed.
 */
using System.ComponentModel.DataAnnotations.Schema;
using cyrelor.Domain.Interfaces;
using SharedIEntity = cyrelor.Shared.Abstractions.IEntity;
using SharedIEntityKey = cyrelor.Shared.Abstractions.IEntityKey<System.Guid>;
using SharedIAuditableEntity = cyrelor.Shared.Abstractions.IAuditableEntity;

namespace cyrelor.Domain.Entities;

public abstract class BaseEntity : SharedIEntityKey, SharedIEntity, IHasDomainEvents, ISoftDelete, SharedIAuditableEntity
{
    private readonly List<IDomainEvent> _domainEvents = [];

    /// <summary>
    /// A new Guid is assigned on construction; SetId is the only way to replace it from outside.
    /// </summary>
    public Guid Id { get; private set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string CreatedAtFormatted { get; set; } = "";
    public DateTime? UpdatedAt { get; set; }
    public string UpdatedAtFormatted { get; set; } = "";
    public bool IsDeleted { get; set; }
    public string CreatedAtTimeOnlyFormatted { get; set; } = string.Empty;
    public string? CreatedAtDateOnlyFormatted { get; set; } = string.Empty;
    public string UpdatedAtTimeOnlyFormatted { get; set; } = string.Empty;
    public string UpdatedAtDateOnlyFormatted { get; set; } = string.Empty;

    /// <summary>
    /// Callers get a read-only wrapper over the live list, so they cannot add or remove events
    /// through it.
    /// </summary>
    public IReadOnlyList<IDomainEvent> DomainEvents => _domainEvents.AsReadOnly();

    public void AddDomainEvent(IDomainEvent domainEvent) => _domainEvents.Add(domainEvent);

    public void ClearDomainEvents() => _domainEvents.Clear();

    /// <summary>
    /// Overwrites the generated Id, for example to give an entity a known key.
    /// </summary>
    public void SetId(Guid id) => Id = id;
}
