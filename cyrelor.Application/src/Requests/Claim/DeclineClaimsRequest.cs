/*
 * Names the claims to decline, their module and a note. ValidateAsync stores the
 * DeclineClaimsRequestValidator outcome in ValidationResult.
 */
using cyrelor.Shared;
using System;
using System.Collections.Generic;
using MediatR;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;

public class DeclineClaimsRequest : BaseRequestWithValidation
{
    public ICollection<Guid> ClaimsIdList { get; set; }
    public Guid ModuleId { get; set; }
    /// <summary>
    /// Defaults to an empty string, so an omitted note is "" rather than null.
    /// </summary>
    public string Note { get; set; } = "";
    public async override Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<DeclineClaimsRequestValidator>(this);
    }
}
