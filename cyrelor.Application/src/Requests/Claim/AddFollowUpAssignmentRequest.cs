/*
 * Describes a follow-up on a claim: note text, alert days, due date, and optional assignee and
 * claim ids. ValidateAsync stores the AddFollowUpAssignmentRequestRequestValidator outcome in
 * ValidationResult.
 */
using cyrelor.Shared;
using System;
using MediatR;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class AddFollowUpAssignmentRequest : BaseRequestWithValidation
{
    public string NoteDetail { get; set; }
    public int? FollowUpAlertDays { get; set; }
    public DateTime FollowUpDate { get; set; }
    public Guid? FollowUpUserId { get; set; }
    public Guid? ClaimId { get; set; }
    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<AddFollowUpAssignmentRequestRequestValidator>(this);
    }
}
