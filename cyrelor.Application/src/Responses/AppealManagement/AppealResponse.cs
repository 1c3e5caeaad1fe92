/*
 * Gathers a whole appeal for output: the appealed claim, its required documents, detail and
 * additional-info sections, draft state, audit data, filled template and submission channel.
 */
using cyrelor.Shared.Enums;
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Responses.AppealManagement
{
    public class AppealResponse : BaseResponse
    {
        public Guid Id { get; set; }
        /// <summary>
        /// null! only silences the nullable warning, so the claim stays null until a caller assigns
        /// it.
        /// </summary>
        public AppealClaimResponse ClaimForAppeal { get; set; } = null!;
        /// <summary>
        /// Starts as an empty list, so it can be enumerated or added to without a null check.
        /// </summary>
        public ICollection<AppealDocumentResponse> RequiredDocuments { get; set; } = new List<AppealDocumentResponse>();
        public bool IsMarkedAsDraft { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public Guid CreatedById { get; set; }
        public Guid? UpdatedById { get; set; }
        public AppealDetailsResponse AppealDetails { get; set; }
        public AdditionalAppealInfoResponse AdditionalInformation { get; set; }

        public string? FilledAppealTemplate { get; set; }
        public string? FilledAppealTemplatePath { get; set; }
        public SubmissionOptionEnum SubmissionOption { get; set; }
        public string? FaxNumber { get; set; }
        public string? ConfirmationNumber { get; set; }
        /// <summary>
        /// Non-nullable, so an unset follow-up date reads as DateTime.MinValue.
        /// </summary>
        public DateTime FollowupDate { get; set; }
    }
}
