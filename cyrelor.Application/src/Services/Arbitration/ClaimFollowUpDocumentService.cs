/*
 * Uploads a claim follow-up document through the file storage service under a freshly generated
 * file name and returns where it was stored. The target folder comes from configuration, and the
 * original document and file names are passed back alongside the stored path.
 */
using cyrelor.Application.Interfaces.Arbitration;
using cyrelor.Application.Requests.Arbitration;
using cyrelor.Infrastructure.CloudStorage;
using Microsoft.Extensions.Configuration;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services.Arbitration
{
    public class ClaimFollowUpDocumentService : IClaimFollowUpDocumentService, IAppService
    {
        private readonly IFileStorageService _fileStorageService;
        private readonly IConfiguration _configuration;

        public ClaimFollowUpDocumentService(IFileStorageService fileStorageService, IConfiguration configuration)
        {
            _configuration = configuration;
            _fileStorageService = fileStorageService;
        }

        public async Task<ApiResult<CreateClaimFollowUpDocumentResponse>> UploadClaimFollowUpDocument(CreateClaimFollowUpDocumentRequest doc)
        {
            if (doc.DocumentFile is not null)
            {
                // The folder is read from the FilePaths:ProfileImages configuration key and joined
                // with the generated name.
                var targetProfilePath = _configuration["FilePaths:ProfileImages"];
                var extension = Path.GetExtension(doc.FileName);
                // The stored name is a new GUID plus the original extension, so "scan.pdf" is
                // stored as "<guid>.pdf" and two uploads with the same name do not collide.
                var uploadFileName = $"{Guid.NewGuid()}{extension}" ?? "";
                var profileImagePath = Path.Combine(targetProfilePath!, uploadFileName);
                await _fileStorageService.UploadFileAsync(doc.DocumentFile!, profileImagePath);
                return new CreateClaimFollowUpDocumentResponse
                {
                    DocumentName = doc.DocumentName,
                    FileName = doc.FileName,
                    UploadFilePath = profileImagePath
                };
            }

            // This branch runs only when no file content was supplied.
            return ApiResult.ResponseBadRequest("An error occurred while uploading the document!");
        }
    }
}
