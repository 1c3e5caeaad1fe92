/*
 * Regex patterns for e-mail and phone values, kept as constants.
 */
namespace cyrelor.Shared.Constants;

public static class RegexPatterns
{
    public const string EmailRegexPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
    public const string PHONE = @"^\+?[0-9][0-9\s\-()]*$";
}
