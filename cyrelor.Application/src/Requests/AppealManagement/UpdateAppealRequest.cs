/*
 * Input for updating an appeal. It mirrors the create shape, with an Id on the appeal and on each
 * document. Unlike the create request it has no validator and no ValidateAsync, and it has no
 * ClaimToCreate, SubmissionOption or FaxNumber. UpdateFilledAppealTemplateRequest pairs a file
 * path with typed field values, each placed by page, x and y.
 */
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Requests.AppealManagement;
public class UpdateAppealRequest
{
    public Guid Id { get; set; }
    public Guid ClaimForAppealId { get; set; }
    public bool IsMarkedAsDraft { get; set; } = false;
    public UpdateAppealDetailsRequest AppealDetails { get; set; }
    public ICollection<UpdateAppealDocumentsRequest> RequiredDocuments { get; set; } = new List<UpdateAppealDocumentsRequest>();
    public string FilledTemplateUrl { get; set; } = string.Empty;
    public UpdateAppealAdditionalInfoRequest AdditionalInformation { get; set; }
    public Guid TemplateId { get; set; }
    public Guid? ActionableStepId { get; set; }
}

public class UpdateAppealDetailsRequest
{
    public DateTime DateOfAccident { get; set; }
    public string MVANumber { get; set; }
    public string PolicyNumber { get; set; }
    public string AttorneyInformation { get; set; }
    public Guid AppealScriptId { get; set; }
}

public class UpdateAppealDocumentsRequest
{
    public Guid Id { get; set; }
    public string DocumentName { get; set; }
    public string FileName { get; set; }
    /// <summary>
    /// Named UploadedFilePath, unlike UploadFilePath in CreateAppealDocumentsRequest, and this type
    /// has no ContentType.
    /// </summary>
    public string UploadedFilePath { get; set; }
}
public class UpdateAppealAdditionalInfoRequest
{
    public string ContactName { get; set; }
    public string ContactPhoneNo { get; set; }
    public string ContactEmail { get; set; }
    public string AdditionalNotes { get; set; }
}

public class UpdateFilledAppealTemplateRequest
{
    public string FilePath { get; set; }
    public List<UpdateAppealFilledTemplatePlaceholderRequest> NewPlaceholders { get; set; } = [];
}

public class UpdateAppealFilledTemplatePlaceholderRequest
{
    public float x { get; set; }
    public float y { get; set; }
    /// <summary>
    /// A float here that defaults to 0, while the template placeholder requests use an int
    /// PageNumber that defaults to 1.
    /// </summary>
    public float PageNumber { get; set; }
    public Shared.Enums.FieldType FieldType { get; set; }
    public string FieldValue { get; set; }
}
