/*
 * Builds a random password of the requested length, drawing each character from uppercase letters,
 * lowercase letters and digits with RandomNumberGenerator.GetInt32.
 */
using System.Security.Cryptography;
using System.Text;

namespace cyrelor.Shared.Utility;

public class PasswordGenerator
{
    private const string UpperCaseLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string LowerCaseLetters = "abcdefghijklmnopqrstuvwxyz";
    private const string Digits = "0123456789";
    private const string SpecialCharacters = "!@#$%^&*()-_=+[]{}|;:,.<>?";
    private static readonly Random Random = new Random();

    public static string GeneratePassword(int length = 15)
    {
        // Zero or negative lengths throw; the default length is 15.
        if (length < 1)
        {
            throw new ArgumentException("Password length must be at least 1.");
        }

        string allCharacters = UpperCaseLetters + LowerCaseLetters + Digits;
        char[] password = new char[length];
        for (int i = 0; i < length; i++)
        {
            // The pool holds 26 + 26 + 10 = 62 characters, so GetInt32 returns an index from 0 to
            // 61.
            password[i] = allCharacters[RandomNumberGenerator.GetInt32(allCharacters.Length)];
        }

        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < length; i++)
        { sb.Append(password[i]); }

        return sb.ToString();
    }
}
