/*
 * Issues access tokens from claims, plus refresh tokens; by default the access token expires after
 * 21600 seconds, which is six hours.
 */
using System.Security.Claims;
using cyrelor.Shared.Records;

namespace cyrelor.Shared.Abstractions;

public interface ITokenClaimsService
{
  AccessToken GenerateAccessToken(Claim[] claims, int? expiresInSeconds = 21600);

  string GenerateRefreshToken();
}
