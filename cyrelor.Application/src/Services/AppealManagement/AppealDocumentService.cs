/*
 * Stores an uploaded appeal document under a newly generated file name and returns the stored path
 * along with the caller's document and file names. The target folder comes from configuration, and
 * the storage service writes the file content. A request with no file content gets a bad-request
 * result instead.
 */
using Microsoft.Extensions.Configuration;
using cyrelor.Application.Interfaces.AppealManagement;
using cyrelor.Application.Requests.AppealManagement;
using cyrelor.Application.Requests.AppealManagement.AppealDocument;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services.AppealManagement
{
    public class AppealDocumentService : IAppealDocumentService, IAppService
    {
        private readonly IFileStorageService _fileStorageService;
        IConfiguration _configuration;


        public AppealDocumentService(IFileStorageService fileStorageService, IConfiguration configuration)
        {
            _configuration = configuration;
            _fileStorageService = fileStorageService;

        }

        public async Task<ApiResult<CreateAppealDocumentsRequest>> UploadAppealDocument(CreateAppealDocumentRequest doc)
        {
            if (doc.DocumentFile != null)
            {
                string profileFolder = _configuration["FilePaths:ProfileImages"];
                string fileExtension = Path.GetExtension(doc.FileName);
                // The stored name is a new GUID plus the original extension, so two uploads of
                // report.pdf land at distinct paths such as folder/<guid>.pdf. The user's file
                // name is only echoed back in the result and never used on disk.
                string fileName = $"{Guid.NewGuid()}{fileExtension}" ?? "";
                string profileImagePath = Path.Combine(profileFolder, fileName);

                // Nothing here catches errors, so an exception from UploadFileAsync propagates to
                // the caller rather than becoming the bad-request result below.
                await _fileStorageService.UploadFileAsync(doc.DocumentFile, profileImagePath);

                return new CreateAppealDocumentsRequest
                {
                    DocumentName = doc.DocumentName,
                    FileName = doc.FileName,
                    UploadFilePath = profileImagePath
                };

            }
            // Reached only when DocumentFile is null.
            return ApiResult.ResponseBadRequest("An error occurred while uploading the document!");
        }
    }
}
