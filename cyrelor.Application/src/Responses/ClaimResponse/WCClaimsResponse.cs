using System.Collections.Generic;

namespace cyrelor.Application.Responses.ClaimResponse;

/// <summary>
/// Adds nothing to ClaimResponseBase.
/// </summary>
public class WCClaims : ClaimResponseBase
{

}

public class WCClaimsResponse
{
    public List<WCClaims> Claims { get; set; }
    /// <summary>
    /// Counters are separate properties, not computed from Claims, so they need not match its
    /// length.
    /// </summary>
    public int TotalClaims { get; set; }
    public int AssignedClaims { get; set; }
    public int PendingClaims { get; set; }
    public int ResolvedClaims { get; set; }
}
