/*
 * Gives derived repositories a typed DbSet taken from the context passed in, and ties that
 * context's lifetime to the repository. An explicit Dispose disposes the context once and
 * suppresses finalization, while the finalizer path leaves the context alone.
 */
using Microsoft.EntityFrameworkCore;
using cyrelor.Infrastructure.Data.Context;


namespace cyrelor.Infrastructure.Data.Repositories.Common;

/// <summary>
/// Base repository for data access operations
/// </summary>
public abstract class RepositoryBase<TEntity> : IDisposable where TEntity : class
{
    protected readonly DbSet<TEntity> DbSet;
    private readonly DatabaseContext _context;
    private bool _disposed;

    protected RepositoryBase(DatabaseContext context)
    {
        DbSet = context.Set<TEntity>();
        _context = context;
    }

    ~RepositoryBase() => Dispose(false);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;
        if (disposing) _context.Dispose();
        _disposed = true;
    }
}
