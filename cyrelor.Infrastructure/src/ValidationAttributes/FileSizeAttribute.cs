/*
 * Fails any value that is not an IFormFile, null included, and otherwise compares its byte length
 * with maxSize, where an equal size passes. The message uses integer division, so 5242880 shows as
 * "5 MB" and 500000 as "0 MB".
 */
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Infrastructure.ValidationAttributes;

public class FileSizeAttribute : ValidationAttribute
{
    private readonly int _maxSize;

    public FileSizeAttribute(int maxSize)
    {
        _maxSize = maxSize;
    }

    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        if (value is not IFormFile file)
            return new ValidationResult("Invalid file! The provided file in invalid.");

        var fileSize = file.Length;

        if (fileSize <= _maxSize)
        {
            return ValidationResult.Success;
        }
        return new ValidationResult($"The file size cannot exceed {_maxSize / 1024 / 1024} MB.");
    }
}
