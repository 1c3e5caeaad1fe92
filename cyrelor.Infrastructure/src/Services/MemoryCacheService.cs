/*
 * Implements the cache abstraction over the in-process memory cache, which holds the item itself
 * rather than JSON and sets both expirations on an entry before its factory runs.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.AppSettings;

namespace cyrelor.Infrastructure.Services;

/// <summary>
/// Caches in this process's memory with the expirations of CacheOptions.
/// </summary>
public class MemoryCacheService : ICacheService
{
    private readonly IMemoryCache _memoryCache;
    private readonly CacheOptions _cacheOptions;

    public MemoryCacheService(IMemoryCache memoryCache, IOptions<CacheOptions> cacheOptions)
    {
        _memoryCache = memoryCache;
        _cacheOptions = cacheOptions.Value;
    }

    /// <summary>
    /// Unlike the distributed version, a null result is cached as well, because GetOrCreateAsync
    /// stores whatever the factory returns.
    /// </summary>
    public async Task<TItem> GetOrCreateAsync<TItem>(string cacheKey, Func<Task<TItem>> factory)
        => await _memoryCache.GetOrCreateAsync(cacheKey, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(_cacheOptions.AbsoluteExpirationInHours);
            entry.SlidingExpiration = TimeSpan.FromSeconds(_cacheOptions.SlidingExpirationInSeconds);
            return factory();
        });

    /// <summary>
    /// Removal is synchronous, so an already completed task is returned.
    /// </summary>
    public Task RemoveAsync(string cacheKey)
    {
        _memoryCache.Remove(cacheKey);
        return Task.CompletedTask;
    }
}
