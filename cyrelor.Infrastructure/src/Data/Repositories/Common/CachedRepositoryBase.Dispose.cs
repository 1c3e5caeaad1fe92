namespace cyrelor.Infrastructure.Data.Repositories.Common
{
    public abstract partial class CachedRepositoryBase<TRepository>
    {
        /// <summary>
        /// Disposes the wrapped repository once, and only on an explicit Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing) Repository.Dispose();
            _disposed = true;
        }
    }
}
