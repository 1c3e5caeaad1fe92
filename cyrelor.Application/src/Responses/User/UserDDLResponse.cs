/*
 * Minimal user id and user name pair fixed at construction.
 */
namespace cyrelor.Application.Responses.User
{
    public class UserDDLResponse(
        Guid id,
        string userName)
    {

        public Guid Id { get; } = id;
        public string UserName { get; } = userName;

    }
}
