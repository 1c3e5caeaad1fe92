/*
 * Response shapes for a claim follow-up: its audit fields, draft flag, template link and
 * confirmation number. It can also carry an optional nested AppealClaimResponse and the attached
 * documents. Neither class derives from BaseResponse. The document collection starts empty rather
 * than null.
 */
using cyrelor.Application.Responses.AppealManagement;
using cyrelor.Domain.Entities.Arbitration;

namespace cyrelor.Application.Responses.Arbitration;

public class ClaimFollowUpResponse
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; } = null;
    public Guid CreatedById { get; set; }
    public Guid? UpdatedById { get; set; } = null;
    public Guid ClaimId { get; set; }
    /// <summary>
    /// Nullable, so ClaimId can be set while Claim is null; read ClaimId when only the key is
    /// needed.
    /// </summary>
    public AppealClaimResponse? Claim { get; set; }
    public bool IsMarkedAsDraft { get; set; } = false;
    public Guid ALTemplateId { get; set; }
    public string ConfirmationNumber { get; set; }
    public ICollection<ClaimFollowUpDocumentResponse> ClaimFollowUpDocuments { get; set; } = new List<ClaimFollowUpDocumentResponse>();
}

/// <summary>
/// The empty primary constructor takes no parameters, so instances are filled through property
/// setters.
/// </summary>
public class ClaimFollowUpDocumentResponse()
{
    public Guid Id { get; set; }
    public string DocumentName { get; set; }
    public string FileName { get; set; }
    public string UploadFilePath { get; set; }
    public string ContentType { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; } = null;
    public string DocumentLink { get; set; }
}
