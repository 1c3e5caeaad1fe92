/*
 * Carries an edited fee schedule by Id. Its document is an UpdateFeeScheduleDocumentRequest, which
 * inherits FileName, FilePath and ContentType from CreateFeeScheduleDocumentResponse and adds its
 * own Id.
 */
using cyrelor.Domain.Entities.Enrollment;
using MediatR;
using Microsoft.AspNetCore.Http;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Enrollment.FeeSchedule;

public class UpdateFeeScheduleRequest
{ 
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime EffectiveFrom { get; set; }
    public DateTime EffectiveTo { get; set; }
    public bool IsArchived { get; set; }
    /// <summary>
    /// Starts as an empty document object rather than null.
    /// </summary>
    public UpdateFeeScheduleDocumentRequest FeeScheduleDocument { get; set; } = new UpdateFeeScheduleDocumentRequest();
}

public class UpdateFeeScheduleDocumentRequest: CreateFeeScheduleDocumentResponse {
    public Guid Id { get; set; }
    }
