/*
 * Carries a status name and an optional module id. ValidateAsync runs
 * ClaimsAddStatusRequestValidator and stores the outcome in ValidationResult for the caller.
 */
using FluentValidation;
using System;
using MediatR;
using cyrelor.Shared;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public  class ClaimsAddStatusRequest : BaseRequestWithValidation
{
    public string StatusName { get; set; }
    public Guid? AppModuleId { get; set; }

    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<ClaimsAddStatusRequestValidator>(this);
    }
}
