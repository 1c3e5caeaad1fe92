/*
 * Binds the claim ids to export and a format string.
 */
using System;
using System.Collections.Generic;

namespace cyrelor.Application.Requests.Claim;

public class ExportClaimsRequest
{
    public IList<Guid> ClaimIdList { get; set; }
    public string format { get; set; }
}
