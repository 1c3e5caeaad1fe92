/*
 * MVAClaims inherits ClaimResponseBase unchanged, and MVAClaimsResponse wraps a list of them with
 * total, assigned, pending and resolved counts.
 */
namespace cyrelor.Application.Responses.ClaimResponse;

public class MVAClaims : ClaimResponseBase
{
}
public class MVAClaimsResponse
{
    /// <summary>
    /// This list is null until it is assigned.
    /// </summary>
    public List<MVAClaims> Claims { get ; set ; }
    public int TotalClaims { get ; set ; }
    public int AssignedClaims { get ; set ; }
    public int PendingClaims { get ; set ; }
    public int ResolvedClaims { get ; set ; }
}
