/*
 * Carries a reason name and an optional module id. ValidateAsync runs
 * ClaimsAddReasonRequestValidator and stores the outcome in ValidationResult for the caller.
 */
using FluentValidation;
using System;
using MediatR;
using cyrelor.Shared;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public  class ClaimsAddReasonRequest : BaseRequestWithValidation
{
    public string ReasonName { get; set; }
    public Guid? AppModuleId { get; set; }

    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<ClaimsAddReasonRequestValidator>(this);
    }
}
