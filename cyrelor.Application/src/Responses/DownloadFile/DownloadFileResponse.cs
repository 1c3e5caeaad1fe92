/*
 * Wraps a download URL that is typed as object, so callers must cast it.
 */
namespace cyrelor.Application.Responses.DownloadFile
{
    public record DownloadFileResponse
    {
        public object Url { get; set; } = null!;
    }
}
