/*
 * Strongly typed settings bound from configuration sections named after each class; validation
 * attributes mark the values that must be present and positive, and two types offer Create
 * factories for building instances in code.
 */
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.ValidationAttributes;
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.AppSettings;

public sealed class AuthOptions : IAppOptions
{
    /// <summary>
    /// The section key is the class name, so renaming the class changes which configuration section
    /// is read.
    /// </summary>
    public static string ConfigSectionPath => nameof(AuthOptions);

    [RequiredGreaterThanZero] 
    public int MaximumAttempts { get; private init; }
    [RequiredGreaterThanZero] 
    public int SecondsBlocked { get; private init; }

    /// <summary>
    /// Sets the values through an object initializer, so the validation attributes are not
    /// evaluated here and nothing stops a zero or negative number.
    /// </summary>
    public static AuthOptions Create(int maximumAttempts, int secondsBlocked)
        => new()
        {
            MaximumAttempts = maximumAttempts,
            SecondsBlocked = secondsBlocked
        };
}

public sealed class CacheOptions : IAppOptions
{
    public static string ConfigSectionPath => nameof(CacheOptions);

    [RequiredGreaterThanZero] 
    public int AbsoluteExpirationInHours { get; private init; }
    [RequiredGreaterThanZero] 
    public int SlidingExpirationInSeconds { get; private init; }
}
    
public sealed class InMemoryOptions : IAppOptions
{
    public static string ConfigSectionPath => nameof(InMemoryOptions);

    /// <summary>
    /// Neither flag carries a validation attribute, so a missing key leaves it false.
    /// </summary>
    public bool Database { get; private init; }
    public bool Cache { get; private init; }
}

public sealed class JwtOptions : IAppOptions
{
    public static string ConfigSectionPath => nameof(JwtOptions);
        
    [Required] 
    public string Audience { get; private init; }
    [Required] 
    public string Issuer { get; private init; }
    [RequiredGreaterThanZero] 
    public int Seconds { get; private init; }
    [Required] 
    public string Secret { get; private init; }

    public static JwtOptions Create(string audience, string issuer, int seconds, string secret)
        => new()
        {
            Audience = audience,
            Issuer = issuer,
            Seconds = seconds,
            Secret = secret
        };
}
