/*
 * Names the claims to approve and their module. ValidateAsync runs ApproveClaimsRequestValidator
 * and stores the outcome in ValidationResult. ClaimsIdList has no initializer, so it stays null
 * unless it is bound.
 */
using cyrelor.Shared;
using System;
using System.Collections.Generic;
using MediatR;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class ApproveClaimsRequest : BaseRequestWithValidation
{
    public ICollection<Guid> ClaimsIdList { get; set; }
    public Guid ModuleId { get; set; }

    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<ApproveClaimsRequestValidator>(this);
    }
}
