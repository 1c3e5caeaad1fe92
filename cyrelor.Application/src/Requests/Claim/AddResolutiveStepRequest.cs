/*
 * Carries a resolutive step text and an optional module id. ValidateAsync stores the
 * AddResolutiveStepRequestRequestValidator outcome in ValidationResult for the caller to check.
 */
using FluentValidation;
using System;
using MediatR;
using cyrelor.Shared;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class AddResolutiveStepRequest : BaseRequestWithValidation
{
    public string ResolutiveStep { get; set; }
    public Guid? AppModuleId { get; set; }
    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<AddResolutiveStepRequestRequestValidator>(this);
    }
}
