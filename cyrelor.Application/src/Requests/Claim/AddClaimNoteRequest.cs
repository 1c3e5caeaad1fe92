/*
 * Carries a note for one claim. ValidateAsync runs AddClaimNoteRequestValidator on this instance
 * and saves the outcome in ValidationResult for the caller.
 */
using FluentValidation;
using System;
using cyrelor.Shared;
using MediatR;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class AddClaimNoteRequest: BaseRequestWithValidation
{
    public Guid ClaimId { get; set; }
    public string Note { get; set; }
    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<AddClaimNoteRequestValidator>(this);
    }
}
