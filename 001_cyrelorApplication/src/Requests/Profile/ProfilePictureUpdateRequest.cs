using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using cyrelor.Infrastructure.ValidationAttributes;

namespace cyrelor.Application.Requests.Profile;

public class ProfilePictureUpdateRequest
{
    /// <summary>
    /// Limit of 1048576 bytes (1024 × 1024, that is 1 MiB); the allowed list holds MIME types even
    /// though the attribute name says extensions.
    /// </summary>
    [Required]
    [FileSize(1048576)]
    [AllowedFileExtensions(new string[] { "image/jpeg", "image/jpg", "image/png" })]
    public IFormFile ProfileImage { get; set; }
}
