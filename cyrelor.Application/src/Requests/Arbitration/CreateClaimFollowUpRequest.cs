/*
 * Input for creating a claim follow-up tied to a claim and an AL template, with its documents. The
 * file also holds the shape for an uploaded document and the shapes for updating a follow-up.
 * ValidateAsync runs CreateClaimFollowUpRequestValidator through LazyValidator and keeps the
 * result in ValidationResult. The update types have no validator.
 */
using cyrelor.Application.Requests.AppealManagement;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.Arbitration;

public class CreateClaimFollowUpRequest : BaseRequestWithValidation
{
    public Guid ClaimId { get; set; }
    public CreateClaimForAppealRequest ClaimToCreate { get; set; }
    public bool IsMarkedAsDraft { get; set; } = false;
    public Guid ALTemplateId { get; set; }
    /// <summary>
    /// Holds CreateClaimFollowUpDocumentResponse items, which carry a stored path and a content
    /// type rather than the file itself.
    /// </summary>
    public ICollection<CreateClaimFollowUpDocumentResponse> ClaimFollowUpDocuments { get; set; } = new List<CreateClaimFollowUpDocumentResponse>();

    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<CreateClaimFollowUpRequestValidator>(this);
    }
}
public class CreateClaimFollowUpRequestValidator : AbstractValidator<CreateClaimFollowUpRequest>

{
    public CreateClaimFollowUpRequestValidator()
    {
        // Guid.Empty fails NotEmpty, so ClaimId is required even when ClaimToCreate is filled in.
        RuleFor(req => req.ClaimId).NotEmpty().WithMessage("{PropertyName} is required.")
            .WithName("Claim Id");

        RuleFor(req => req.ALTemplateId).NotEmpty().WithMessage("{PropertyName} is required.")
            .WithName("AL Template Id");

        // NotEmpty on a collection rejects both null and zero items. The default empty list
        // therefore fails, so at least one document is required.
        RuleFor(req => req.ClaimFollowUpDocuments).NotEmpty().WithMessage("{PropertyName} is required.")
            .WithName("Claim Follow Up Documents");
    }
}

public class CreateClaimFollowUpDocumentResponse
{
    public string DocumentName { get; set; }
    public string FileName { get; set; }
    public string UploadFilePath { get; set; }
    public string ContentType { get; set; }
}

public class CreateClaimFollowUpDocumentRequest
{

    public string DocumentName { get; set; }
    public string FileName { get; set; }
    /// <summary>
    /// Holds the raw upload. Unlike the type held in ClaimFollowUpDocuments, this one has no path
    /// or content type.
    /// </summary>
    public IFormFile DocumentFile { get; set; }
}

public class UpdateClaimFollowUpRequest
{
    public Guid Id { get; set; }
    public Guid ClaimId { get; set; }
    public bool IsMarkedAsDraft { get; set; } = false;
    public Guid ALTemplateId { get; set; }
    public ICollection<UpdateClaimFollowUpDocumentRequest> ClaimFollowUpDocuments { get; set; } = new List<UpdateClaimFollowUpDocumentRequest>();
}

public class UpdateClaimFollowUpDocumentRequest
{
    public Guid Id { get; set; }
    public string DocumentName { get; set; }
    public string FileName { get; set; }
    public string UploadFilePath { get; set; }
    public string ContentType { get; set; }
}
