using MediatR;
using Microsoft.Extensions.Logging;
using cyrelor.Application.Responses.DownloadFile;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Shared.Result;
using System.Reflection;

namespace cyrelor.Application.Command
{
    /// <summary>
    /// Gives a signed URL of the sample file the enum names. The samples ship in SampleFiles beside
    /// this assembly, one "&lt;FileId&gt;.xlsx" each, and are stored under that same path; nothing
    /// else puts them in storage, so the shipped file is uploaded (over any earlier copy) before
    /// its URL is signed.
    /// </summary>
    public class DownloadFileCommandHandler : IRequestHandler<DownloadFileCommand, ApiResult<DownloadFileResponse>>
    {
        private const string SampleFilesFolderName = "SampleFiles";

        private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        private readonly IFileStorageService _fileStorage;
        private readonly ILogger<DownloadFileCommandHandler> _logger;

        public DownloadFileCommandHandler(IFileStorageService fileStorage, ILogger<DownloadFileCommandHandler> logger)
        {
            _fileStorage = fileStorage;
            _logger = logger;
        }

        public async Task<ApiResult<DownloadFileResponse>> Handle(DownloadFileCommand request, CancellationToken cancellationToken)
        {
            try
            {
                var fileName = $"{SampleFilesFolderName}/{request.FileId}.xlsx";
                var file = await File.ReadAllBytesAsync(Path.Combine(RootFolderPath, fileName), cancellationToken);
                dynamic upload = await _fileStorage.UploadBase64FileAsync(Convert.ToBase64String(file), fileName);
                if (upload.Status != 200)
                {
                    return ApiResult.ResponseServerError((string)upload.Message);
                }
                dynamic downloadFile = await _fileStorage.GetFileUrlAsync(fileName);
                if (downloadFile.Status != 200)
                {
                    return ApiResult.ResponseServerError((string)downloadFile.Message);
                }
                return ApiResult<ApiResult>.ResponseSuccess(new DownloadFileResponse { Url = downloadFile.Location });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.InnerException?.Message ?? ex.Message);
                return ApiResult.ResponseServerError(ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
