/*
 * Minimal team id and name pair; Name is null until assigned.
 */
namespace cyrelor.Application.Responses.Team
{
    public class TeamResponseForDDL
    {
        public Guid Id { get; set; }
        public string? Name { get; set; } = null!;

    }
}
