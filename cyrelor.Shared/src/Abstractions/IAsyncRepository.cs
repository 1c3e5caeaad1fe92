/*
 * Contract for a repository over aggregate roots: adds, updates and removes return nothing, and
 * only lookup by Guid id is asynchronous, with a nullable result.
 */
namespace cyrelor.Shared.Abstractions;

public interface IAsyncRepository<TEntity> : IRepository
  where TEntity : IAggregateRoot
{
  void Add(TEntity entity);

  void AddRange(IEnumerable<TEntity> entities);

  void Update(TEntity entity);

  void UpdateRange(IEnumerable<TEntity> entities);

  void Remove(TEntity entity);

  void RemoveRange(IEnumerable<TEntity> entities);

  Task<TEntity?> GetByIdAsync(Guid id, bool readOnly = false);
}
