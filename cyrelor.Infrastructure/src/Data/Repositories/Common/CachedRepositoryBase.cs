/*
 * Wraps a repository of type TRepository together with a cache service, and follows the dispose
 * pattern so that explicit disposal and finalization both go through Dispose(bool).
 */
using Microsoft.Extensions.Logging;
using cyrelor.Shared.Abstractions;
using System;

namespace cyrelor.Infrastructure.Data.Repositories.Common
{
    public abstract partial class CachedRepositoryBase<TRepository> : IDisposable
    where TRepository : IRepository
    {
        protected readonly ICacheService CacheService;
        protected readonly TRepository Repository;
        private bool _disposed;

        protected CachedRepositoryBase(
            ICacheService cacheService,
            TRepository repository)
        {
            CacheService = cacheService;
            Repository = repository;
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so the runtime is
            // told to skip it.
            GC.SuppressFinalize(this);
        }

        ~CachedRepositoryBase()
        {
            Dispose(false);
        }
    }
}
