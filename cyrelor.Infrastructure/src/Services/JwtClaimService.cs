/*
 * Builds access tokens: the claims go into a JWT with the configured issuer and audience, signed
 * over the UTF-8 bytes of the configured secret, and the encoded string is returned with its issue
 * and expiry times. Refresh tokens are separate random strings.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.AppSettings;
using cyrelor.Shared.Records;

namespace cyrelor.Infrastructure.Services;

/// <summary>
/// Issues HMAC-SHA256 signed JWTs from JwtOptions; a null lifetime takes JwtOptions.Seconds.
/// </summary>
public class JwtClaimService : ITokenClaimsService
{
    private readonly JwtOptions _jwtOptions;

    public JwtClaimService(IOptions<JwtOptions> jwtOptions)
    {
        _jwtOptions = jwtOptions.Value;
    }

    /// <summary>
    /// The default is 21600 seconds (six hours), so JwtOptions.Seconds applies only when a caller
    /// passes null explicitly.
    /// </summary>
    public AccessToken GenerateAccessToken(Claim[] claims, int? expiresInSeconds = 21600)
    {
        var createdAt = DateTime.UtcNow;
        var expiresAt = createdAt.AddSeconds(expiresInSeconds ?? _jwtOptions.Seconds);
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtOptions.Secret));

        var token = new JwtSecurityToken(
            _jwtOptions.Issuer,
            _jwtOptions.Audience,
            claims,
            createdAt,
            expiresAt,
            new SigningCredentials(key, SecurityAlgorithms.HmacSha256));

        return new AccessToken(new JwtSecurityTokenHandler().WriteToken(token), createdAt, expiresAt);
    }

    /// <summary>
    /// 64 random bytes encode to an 88-character Base64 string.
    /// </summary>
    public string GenerateRefreshToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
}
