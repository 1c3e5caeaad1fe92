/*
 * Pairs a module id with its name for listing inside a team response.
 */
namespace cyrelor.Application.Responses.Team
{
    public class TeamModulesDetails
    {
        public Guid Id { get; set; }

        public string ModuleName { get; set; } = null!;
    }
}
