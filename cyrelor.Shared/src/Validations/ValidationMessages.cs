namespace cyrelor.Shared.Validations;

/// <summary>
/// Message formats for validators; {0} is the property name, {1} a bound.
/// </summary>
public static class ValidationMessages
{
    public const string IsRequired = "{0} is required.";
    public const string MinimumLength = "{0} length must be at least {1} characters.";
    public const string InvalidEmailAddress = "Invalid email address! Please provide a valid email address.";
    public const string InvalidAttribute = "Invalid {0}!";
}
