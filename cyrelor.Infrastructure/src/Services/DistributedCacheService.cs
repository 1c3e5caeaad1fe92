/*
 * Implements the cache abstraction over a distributed cache. A hit is deserialized from its stored
 * JSON string. A miss runs the caller's factory and stores the result's JSON under the configured
 * absolute and sliding expirations.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.AppSettings;
using cyrelor.Shared.Extensions;

namespace cyrelor.Infrastructure.Services;

/// <summary>
/// Caches items as JSON in the registered IDistributedCache with the expirations of CacheOptions.
/// </summary>
public class DistributedCacheService : ICacheService
{
    private readonly IDistributedCache _distributedCache;
    private readonly CacheOptions _cacheOptions;

    public DistributedCacheService(IDistributedCache distributedCache, IOptions<CacheOptions> cacheOptions)
    {
        _distributedCache = distributedCache;
        _cacheOptions = cacheOptions.Value;
    }

    public async Task<TItem> GetOrCreateAsync<TItem>(string cacheKey, Func<Task<TItem>> factory)
    {
        var cached = await _distributedCache.GetStringAsync(cacheKey);
        if (cached is not null)
            return cached.FromJson<TItem>();

        var item = await factory();
        // A null result is not stored, so the factory runs again on the next call. An entry ends
        // after SlidingExpirationInSeconds without reads or AbsoluteExpirationInHours after it was
        // written, whichever comes first.
        if (item is not null)
            await _distributedCache.SetStringAsync(cacheKey, item.ToJson(), new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(_cacheOptions.AbsoluteExpirationInHours),
                SlidingExpiration = TimeSpan.FromSeconds(_cacheOptions.SlidingExpirationInSeconds)
            });
        return item;
    }

    public Task RemoveAsync(string cacheKey) => _distributedCache.RemoveAsync(cacheKey);
}
