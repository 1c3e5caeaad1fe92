/*
 * Carries a team's Id with its new name, user ids and module ids. ValidateAsync runs
 * UpdateTeamRequestValidator through LazyValidator and keeps the outcome in ValidationResult.
 */
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using System;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.Team;

public class UpdateTeamRequest : BaseRequestWithValidation
{
    public Guid Id { get; set; }
    public string TeamName { get; set; }
    public Guid[] UserIds { get; set; }
    public Guid[] ModuleIds { get; set; }
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<UpdateTeamRequestValidator>(this);
    }
}
