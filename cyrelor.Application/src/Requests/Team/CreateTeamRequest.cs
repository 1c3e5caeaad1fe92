/*
 * Carries a new team's name with member user ids and module ids. ValidateAsync runs
 * CreateTeamRequestValidator through LazyValidator and stores the outcome in ValidationResult.
 */
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using System;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.Team;

public class CreateTeamRequest : BaseRequestWithValidation
{
    public string TeamName { get; set; }
    public Guid[] UserIds { get; set; }
    public Guid[] ModuleIds { get; set; }
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<CreateTeamRequestValidator>(this);
    }
}
