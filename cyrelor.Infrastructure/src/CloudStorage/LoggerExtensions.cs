using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace cyrelor.Infrastructure.CloudStorage;

public static class LoggerExtensions
{
    /// <summary>
    /// Logs the message prefixed with the calling file and member, as ContextLogger does.
    /// </summary>
    public static void LogInformationWithContext(this ILogger logger, string message,
        [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "")
        => new ContextLogger(logger).LogInformation(message, filePath, memberName);
}
