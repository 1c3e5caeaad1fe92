/*
 * Input for creating an appeal, with nested types for the claim, the appeal details, the required
 * documents and the contact information. ValidateAsync hands this object to LazyValidator with
 * CreateAppealRequestValidator as the type argument and stores the outcome in ValidationResult, so
 * the rules live in that validator class. The validator checks only four top-level members. The
 * nested objects are checked only for presence, and their own fields are not checked at all.
 */
using System;
using System.Collections.Generic;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using FluentValidation;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.AppealManagement;

public class CreateAppealRequest : BaseRequestWithValidation
{
    public Guid ClaimForAppealId { get; set; }
    public CreateClaimForAppealRequest ClaimToCreate { get; set; }
    public bool IsMarkedAsDraft { get; set; } = false;
    public CreateAppealDetailsRequest AppealDetails { get; set; }
    /// <summary>
    /// Starts as an empty list and has no rule, so an appeal with no documents still passes
    /// validation.
    /// </summary>
    public ICollection<CreateAppealDocumentsRequest> RequiredDocuments { get; set; } = new List<CreateAppealDocumentsRequest>();
    public string FilledTemplateUrl { get; set; } = string.Empty;
    public CreateAppealAdditionalInfoRequest AdditionalInformation { get; set; }
    public Guid TemplateId { get; set; }
    /// <summary>
    /// A plain int that defaults to 0, and no rule limits its range.
    /// </summary>
    public int SubmissionOption { get; set; } = 0;
    public string FaxNumber { get; set; }
    /// <summary>
    /// Nullable and not checked, so an appeal can pass validation without an actionable step.
    /// </summary>
    public Guid? ActionableStepId { get; set; }
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<CreateAppealRequestValidator>(this);
    }
}

public class CreateAppealRequestValidator : AbstractValidator<CreateAppealRequest>
{
    public CreateAppealRequestValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so this fails whenever the id is left unset, even
        // when ClaimToCreate is supplied. WithName makes the message read "Claim Id is required."
        RuleFor(req => req.ClaimForAppealId).NotEmpty().WithMessage("{PropertyName} is required.")
            .WithName("Claim Id");

        // NotNull checks only that the object exists. A details object whose fields are all
        // defaults, such as DateOfAccident at DateTime.MinValue, still passes.
        RuleFor(req => req.AppealDetails).NotNull().WithMessage("{PropertyName} is required.")
            .WithName("Appeal Details");

        RuleFor(req => req.AdditionalInformation).NotNull().WithMessage("{PropertyName} is required.")
            .WithName("additional information");

        // As with the claim id, an unset Guid.Empty template id fails this rule.
        RuleFor(req => req.TemplateId).NotEmpty().WithMessage("{PropertyName} is required.")
            .WithName("template id");
    }
}
public class CreateClaimForAppealRequest
{
    public string PatientName { get; set; }
    public DateTime? DateOfService { get; set; }
    public string PracticeName { get; set; }
    public string ProviderName { get; set; }
    public string PayerType { get; set; }
    public string ProviderNPI { get; set; }
    public string PayerName { get; set; }
    public string DenialReason { get; set; }
}

public class CreateAppealDetailsRequest
{
    /// <summary>
    /// Non-nullable, so an unset value is DateTime.MinValue rather than null.
    /// </summary>
    public DateTime DateOfAccident { get; set; }
    public string MVANumber { get; set; }
    public string PolicyNumber { get; set; }
    public string AttorneyInformation { get; set; }
    public Guid AppealScriptId { get; set; }
}

public class CreateAppealDocumentsRequest
{
    public string DocumentName { get; set; }
    public string FileName { get; set; }
    public string UploadFilePath { get; set; }
    public string ContentType { get; set; }
}
public class CreateAppealAdditionalInfoRequest
{
    public string ContactName { get; set; }
    public string ContactPhoneNo { get; set; }
    public string ContactEmail { get; set; }
    public string AdditionalNotes { get; set; }
}
