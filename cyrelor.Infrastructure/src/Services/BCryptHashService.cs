using cyrelor.Shared.Abstractions;

namespace cyrelor.Infrastructure.Services;

/// <summary>
/// Salted BCrypt hashes; the salt and cost are kept inside the hash itself.
/// </summary>
public class BCryptHashService : IHashService
{
    public string Hash(string text) => BCrypt.Net.BCrypt.HashPassword(text);

    public bool Compare(string text, string hash) => BCrypt.Net.BCrypt.Verify(text, hash);
}
