namespace cyrelor.Shared.Abstractions;

/// <summary>
/// Marks a repository; the Infrastructure registration scans for it. Repositories own a context,
/// so they are disposable.
/// </summary>
public interface IRepository : IDisposable
{
}
