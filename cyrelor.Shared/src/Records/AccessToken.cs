/*
 * Holds an issued token string together with its creation and expiry times.
 */
namespace cyrelor.Shared.Records;

public sealed record AccessToken(string Token, DateTime CreatedAt, DateTime ExpiresAt);
