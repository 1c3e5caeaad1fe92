/*
 * Holds fee schedule creation data. CreateFeeScheduleDocumentRequest binds an uploaded file and an
 * optional name. CreateFeeScheduleDocumentResponse holds a file name, path and content type.
 * CreateFeeScheduleRequest carries the module, name, effective range, archive flag and that
 * document metadata. None of these types has a validation step.
 */
using cyrelor.Domain.Entities.Enrollment;
using MediatR;
using Microsoft.AspNetCore.Http;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Enrollment.FeeSchedule;

public class CreateFeeScheduleDocumentRequest
{
    public string? FileName { get; set; }
    public IFormFile DocumentFile { get; set; }
}
public class CreateFeeScheduleDocumentResponse
{
    public string? FileName { get; set; }
    public string? FilePath { get; set; }
    public string? ContentType { get; set; }
}
public class CreateFeeScheduleRequest 
{ 
    public Guid AppModuleId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime EffectiveFrom { get; set; }
    public DateTime EffectiveTo { get; set; }
    public bool IsArchived { get; set; }
    /// <summary>
    /// Starts as an empty document object, so its fields can be set without a null check.
    /// </summary>
    public CreateFeeScheduleDocumentResponse FeeScheduleDocument { get; set; } = new CreateFeeScheduleDocumentResponse();
}
