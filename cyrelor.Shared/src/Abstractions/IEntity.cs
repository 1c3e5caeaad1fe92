namespace cyrelor.Shared.Abstractions;

/// <summary>
/// Marks a persisted entity.
/// </summary>
public interface IEntity
{
}
