/*
 * Fails any value that is not an IFormFile, null included. Path.GetExtension keeps the leading dot
 * and the result is lowercased, so "photo.JPG" becomes ".jpg". The match against the array is
 * exact, so entries must be lowercase with the dot, and a file with no extension yields "".
 */
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Infrastructure.ValidationAttributes;

public class AllowedFileExtensionsAttribute : ValidationAttribute
{
    private readonly string[] _extensions;

    public AllowedFileExtensionsAttribute(string[] extensions)
    {
        _extensions = extensions;
    }

    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        if (value is not IFormFile file)
            return new ValidationResult("Invalid file! The provided file in invalid.");

        var extension = Path.GetExtension(file.FileName)?.ToLower();

        if (_extensions.Contains(extension))
            return ValidationResult.Success;
        return new ValidationResult("Only the following file types are allowed: " + string.Join(", ", _extensions) + ".");
    }
}
