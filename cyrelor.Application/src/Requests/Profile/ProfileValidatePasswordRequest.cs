/*
 * Carries the current password for a check, with no rules of its own.
 */
namespace cyrelor.Application.Requests.Profile;

public class ProfileValidatePasswordRequest
{
    public string CurrentPassword { get; set; }
}
