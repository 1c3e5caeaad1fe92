/*
 * Bundles an access token, its refresh token, issue and expiry times and a role id, all fixed at
 * construction.
 */
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Responses
{
    public sealed class TokenResponse(string accessToken, DateTime created, DateTime expiration, string refreshToken, Guid roleId) : IResponse
    {
        private readonly Guid _roleId = roleId;

        public string AccessToken { get; } = accessToken;
        public DateTime Created { get; } = created;
        public DateTime Expiration { get; } = expiration;
        public string RefreshToken { get; } = refreshToken;
        /// <summary>
        /// Derived on each read: times 15 minutes apart give 900; fractions of a second are dropped
        /// by the int cast.
        /// </summary>
        public int ExpiresIn => (int)Expiration.Subtract(Created).TotalSeconds;
        public Guid RoleId => _roleId;
    }
}
