/*
 * Wraps an ILogger so that each information or error message is prefixed with "[file.member]". The
 * compiler fills in the calling source file path and member name at each call site.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.Runtime.CompilerServices;
namespace cyrelor.Infrastructure.CloudStorage;

public class ContextLogger
{
    private readonly ILogger _logger;

    public ContextLogger(ILogger logger)
    {
        _logger = logger;
    }

    public void LogInformation(string message, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "")
    {
        // Callers normally leave filePath and memberName unset; values passed explicitly replace
        // the caller information.
        var fileName = Path.GetFileNameWithoutExtension(filePath);
        _logger.LogInformation($"[{fileName}.{memberName}] {message}");
    }

    public void LogError(string message, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "")
    {
        var fileName = Path.GetFileNameWithoutExtension(filePath);
        _logger.LogError($"[{fileName}.{memberName}] {message}");
    }
}
