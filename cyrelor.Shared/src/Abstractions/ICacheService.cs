/*
 * Cache keyed by string: get a cached item, or build it through the async factory.
 */
namespace cyrelor.Shared.Abstractions;

public interface ICacheService
{
  Task<TItem> GetOrCreateAsync<TItem>(string cacheKey, Func<Task<TItem>> factory);

  Task RemoveAsync(string cacheKey);
}
