/*
 * Commits pending work asynchronously and returns an int; it is disposable, so its owner ends its
 * lifetime.
 */
namespace cyrelor.Shared.Abstractions;


public interface IUnitOfWork : IDisposable
{
  Task<int> CommitAsync(CancellationToken cancellationToken = default(CancellationToken));
}
