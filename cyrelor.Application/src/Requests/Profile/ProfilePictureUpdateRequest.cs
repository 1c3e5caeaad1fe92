using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using cyrelor.Infrastructure.ValidationAttributes;

namespace cyrelor.Application.Requests.Profile;

public class ProfilePictureUpdateRequest
{
    /// <summary>
    /// Limit of 1048576 bytes (1024 × 1024, that is 1 MiB); JPEG and PNG files, by extension.
    /// </summary>
    [Required]
    [FileSize(1048576)]
    [AllowedFileExtensions(new string[] { ".jpeg", ".jpg", ".png" })]
    public IFormFile ProfileImage { get; set; }
}
