// Stand-in for the MimeTypes.Core package, which is not served: only the member the project
// calls, handed on to ASP.NET Core's FileExtensionContentTypeProvider.
using Microsoft.AspNetCore.StaticFiles;

namespace MimeTypes.Core;

public static class MimeTypeMap
{
    private static readonly FileExtensionContentTypeProvider Provider = new();

    /// <summary>The MIME type for an extension (".pdf" or "pdf"), or defaultValue when unknown.</summary>
    public static string GetMimeType(string extension, string defaultValue)
    {
        if (string.IsNullOrEmpty(extension)) return defaultValue;
        var fileName = "x" + (extension.StartsWith('.') ? extension : "." + extension);
        return Provider.TryGetContentType(fileName, out var contentType) ? contentType : defaultValue;
    }
}
