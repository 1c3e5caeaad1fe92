/*
 * Carries only the new email address, with no checks of its own.
 */
namespace cyrelor.Application.Requests.Profile;

public class ProfileUpdateEmailRequest
{
    public string NewEmail { get; set; }
}
