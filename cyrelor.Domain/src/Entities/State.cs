/*
 * A plain name-and-abbreviation lookup keyed by Id, which does not inherit BaseEntity's audit
 * fields.
 */
using cyrelor.Shared.Abstractions;

namespace cyrelor.Domain.Entities;

public class State : IAggregateRoot
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Abbreviation { get; set; } = string.Empty;
}
