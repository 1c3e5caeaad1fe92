/*
 * Input for uploading one appeal document: a display name, a file name and the uploaded file as an
 * IFormFile. None of these has a default, so any that are left unset are null.
 */
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using FluentValidation;
using cyrelor.Application.Requests.AppealManagement;
using Microsoft.AspNetCore.Http;

namespace cyrelor.Application.Requests.AppealManagement.AppealDocument;

public class CreateAppealDocumentRequest
{
    public string DocumentName { get; set; }
    public string FileName { get; set; }
    public IFormFile DocumentFile { get; set; }
}
