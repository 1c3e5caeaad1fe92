/*
 * Pairs a team member's user id with their full name.
 */
namespace cyrelor.Application.Responses.Team
{
    public class TeamUserDetails
    {
        public Guid Id { get; set; }

        public string FullName { get; set; } = null!;

    }
}
