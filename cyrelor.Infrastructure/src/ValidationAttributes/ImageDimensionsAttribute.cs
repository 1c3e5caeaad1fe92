using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp;
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Infrastructure.ValidationAttributes;

public class ImageDimensionsAttribute : ValidationAttribute
{
    public int Width { get; set; }
    public int Height { get; set; }

    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
        // A missing or non-file value passes, unlike the other file attributes, which reject it.
        if (value is not IFormFile file)
        {
            return ValidationResult.Success;
        }

        // The whole image is decoded just to read its size; content that is not an image is
        // reported as a validation error.
        try
        {
            using var image = Image.Load(file.OpenReadStream());
            // Dimensions must match exactly; a larger or smaller image is rejected.
            if (image.Width != Width || image.Height != Height)
            {
                return new ValidationResult($"Image dimensions must be {Width}x{Height} pixels.");
            }
        }
        catch (ImageFormatException)
        {
            return new ValidationResult("The file is not a valid image.");
        }

        return ValidationResult.Success;
    }
}
