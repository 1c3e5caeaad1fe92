/*
 * Reports only whether the user has set a password.
 */
namespace cyrelor.Application.Responses.User
{
    public class UserVerifyResponse
    {

        public bool IsPasswordSet { get; set; }
    }
}
