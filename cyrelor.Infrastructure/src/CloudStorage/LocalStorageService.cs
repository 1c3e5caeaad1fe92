namespace cyrelor.Infrastructure.CloudStorage;

/// <summary>
/// The logging category the repositories and parsers write under; files themselves are kept by
/// the registered IFileStorageService.
/// </summary>
public class LocalStorageService
{
}
