/*
 * Team view with id, name, creation time and arrays of member and module summaries; both arrays
 * start null until assigned.
 */
namespace cyrelor.Application.Responses.Team
{
    public class TeamResponse
    {
        public Guid Id { get; set; }
        public string? Name { get; set; } = null!;

        public TeamUserDetails[] TeamUsers { get; set; }
        public TeamModulesDetails[] TeamModules { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
