/*
 * Stores an access and refresh token pair for a user, with its type, expiry and an optional
 * revocation time. A token counts as valid while the current time from IDateTimeService has not
 * passed ExpiresAt and it has not been revoked. Revoking is one-way: the first revocation date is
 * kept.
 */
using System.ComponentModel.DataAnnotations.Schema;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;

namespace cyrelor.Domain.Entities.UserAggregate;

public class Token : BaseEntity
{
    public Token(
        string access,
        string refresh,
        DateTime createdAt,
        DateTime expiresAt,
        TokenTypeEnum tokenType = TokenTypeEnum.Bearer
    )
    {
        Access = access;
        Refresh = refresh;
        // Replaces the UTC time that BaseEntity set at construction with the supplied creation
        // time.
        CreatedAt = createdAt;
        ExpiresAt = expiresAt;
        TokenType = tokenType;
    }

    public Token() { }

    public Guid UserId { get; private init; }
    public string Access { get; private init; }
    public string Refresh { get; private init; } = string.Empty;

    /// <summary>
    /// The token type enum is stored in a varchar(100) column.
    /// </summary>
    [Column(TypeName = "varchar(100)")]
    public TokenTypeEnum TokenType { get; private init; }

    public DateTime ExpiresAt { get; private init; }

    public DateTime? RevokedAt { get; private set; }

    public User User { get; private init; }

    public bool IsRevoked => RevokedAt.HasValue;

    /// <summary>
    /// The check is inclusive: at exactly ExpiresAt the token is still valid, and any RevokedAt
    /// value makes it invalid.
    /// </summary>
    public bool IsValid(IDateTimeService dateTimeService) =>
        ExpiresAt >= dateTimeService.Now && !IsRevoked;

    /// <summary>
    /// Later calls do nothing once revoked, so RevokedAt keeps the first date given.
    /// </summary>
    public void Revoke(DateTime revocationDate)
    {
        if (!IsRevoked)
            RevokedAt = revocationDate;
    }
}
