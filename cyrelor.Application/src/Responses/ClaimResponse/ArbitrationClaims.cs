/*
 * Claim row type for arbitration lists; it declares no members beyond its base.
 */
namespace cyrelor.Application.Responses.ClaimResponse
{
    public class ArbitrationClaims : ClaimResponseBase
    {
    }
}
