/*
 * Passes a null value. Otherwise it resolves DatabaseContext from the validation context's
 * services and synchronously queries Users for an exact Email.Address match, and it succeeds only
 * when no user has that address.
 */
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Infrastructure.Data.Context;
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Infrastructure.ValidationAttributes;

public class EmailExistsAttribute : ValidationAttribute
{
    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return ValidationResult.Success!;
        }
        var email = (string)value;
        if (!((DatabaseContext)validationContext.GetService(typeof(DatabaseContext))!).Users.Any(x => x.Email.Address == email))
            return ValidationResult.Success!;

        return new ValidationResult("The email `" + email + "` has already been taken. Please try again with a different email.");
    }
}
