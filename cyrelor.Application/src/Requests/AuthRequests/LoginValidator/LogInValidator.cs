/*
 * Holds login credentials whose password arrives encrypted and validates them only after
 * decryption. Callers construct LogInRequest, call DecryptPassword with a DecryptionService, then
 * call ValidateAsync. LogInRequestValidator then checks the email format and length and the length
 * of the decrypted password.
 */
using FluentValidation;
using cyrelor.Application.Services;
using cyrelor.Shared;
using cyrelor.Shared.Constants;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Messages;
using System.Security.Cryptography;

namespace cyrelor.Application.Requests.AuthRequests.LoginValidator;
public class LogInRequest : BaseRequestWithValidation
{
    public LogInRequest(string? email, string? password, bool isAdminApp = false)
    {
        _encryptedPassword = password;
        Email = email;
        IsAdminApp = isAdminApp;
    }
    /// <summary>
    /// Raw password as received; Password falls back to it until _decryptedPassword is set.
    /// </summary>
    private string? _encryptedPassword;
    private string? _decryptedPassword;

    public string? Email { get; }
    /// <summary>
    /// Returns the decrypted value when present, otherwise the raw one, so after DecryptPassword
    /// the validator sees plaintext.
    /// </summary>
    public string? Password { get => _decryptedPassword ?? _encryptedPassword; private set => _encryptedPassword = value; }

    public bool IsAdminApp { get; set; }

    public void DecryptPassword(DecryptionService decryptionService)
    {
        try
        {
            _decryptedPassword = decryptionService.DecryptString(_encryptedPassword);
        }
        catch (CryptographicException e)
        {
            // Copying the raw value marks decryption as attempted, so a later ValidateAsync passes
            // its guard and checks the raw text; the ValidationException still reports the failure
            // to the caller.
            _decryptedPassword = _encryptedPassword;
            throw new System.ComponentModel.DataAnnotations.ValidationException("Failed to decrypt password", e);
        }
    }

    public override async Task ValidateAsync()
    {
        // Example: a password "abc" with no DecryptPassword call throws here; a null or empty
        // password skips the decryption requirement and is left for NotEmpty to reject.
        if (!string.IsNullOrEmpty(_encryptedPassword) && _decryptedPassword == null)
        {
            throw new InvalidOperationException("Password must be decrypted before validation");
        }

        ValidationResult = await LazyValidator.ValidateAsync<LogInRequestValidator>(this);
    }
}
public class LogInRequestValidator : AbstractValidator<LogInRequest>
{
    public LogInRequestValidator()
    {
        RuleFor(req => req.Email)
                     .NotEmpty()
                     .WithMessage("{PropertyName} is required")
                     .IsValidEmailAddress()
                     .WithMessage("Invalid {PropertyName}! Please provide a valid email address.")
                     .MaximumLength(MaximumAcceptableLength.EMAIL)
                     .WithMessage("The {PropertyName} length must not exceed a total of {MaxLength} characters.");

        // Runs against the Password getter, so it measures the decrypted text, which must be
        // between MinimumAcceptableLength.PASSWORD and 36 characters.
        RuleFor(req => req.Password)
            .NotEmpty()
            .WithMessage("{PropertyName} is required")
            .MinimumLength(MinimumAcceptableLength.PASSWORD)
            .WithMessage("{PropertyName} length must be at least {MinLength} characters.")
            .MaximumLength(36)
            .WithMessage("{PropertyName} length must not exceed a total of {MaxLength} characters.");

    }
}
