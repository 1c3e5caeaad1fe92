namespace cyrelor.Shared.Abstractions;

/// <summary>
/// Marks the entities that a repository may load and save as a whole.
/// </summary>
public interface IAggregateRoot
{
}
