using Microsoft.AspNetCore.Http;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.ClaimAggregate;
using System.Dynamic;

namespace cyrelor.Infrastructure.CloudStorage;

/// <summary>
/// Files kept in the bucket. Each result carries Status (200 or 500) and Message, plus Location
/// for URLs, and SignedUrl and FileName for the PDFs made here.
/// </summary>
public interface IFileStorageService
{
    Task<ExpandoObject> GetFileUrlAsync(string fileName, int timeOutInMinutes = 30);
    Task<ExpandoObject> GetFileUrlForPreviewAsync(string fileName, int timeOutInMinutes = 30);
    Task<ExpandoObject> ModifyPdfAndReturnAsync(string fileName, AppealTemplate template, Claim claim);
    Task<ExpandoObject> UpdateExistingFileWithNewData(AppealTemplateDto request);
    Task<ExpandoObject> MergeAndUploadPdfsAsync(List<string> inputFileNames);
    Task<ExpandoObject> UploadFileAsync(IFormFile fileContent, string fileName, string fileContentType = null);
    Task<ExpandoObject> ReplaceFileAsync(IFormFile fileContent, string fileName, string fileContentType = null);
    Task<ExpandoObject> DuplicateFileAsync(string originalFileName, string newFileName);
    Task<ExpandoObject> DeleteFileAsync(string fileName);
    Task<ExpandoObject> UploadBase64FileAsync(string base64File, string fileName);
}
