using cyrelor.Infrastructure.Data.Context;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Infrastructure.Data;

/// <summary>
/// Commits what the repositories staged on the request's DatabaseContext.
/// </summary>
public sealed class UnitOfWork : IUnitOfWork
{
    private readonly DatabaseContext _context;

    public UnitOfWork(DatabaseContext context)
    {
        _context = context;
    }

    public Task<int> CommitAsync(CancellationToken cancellationToken = default)
        => _context.SaveChangesAsync(cancellationToken);

    /// <summary>
    /// The context belongs to the request's scope, which disposes it.
    /// </summary>
    public void Dispose()
    {
    }
}
