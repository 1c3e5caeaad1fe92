/*
 * Checks only TeamName: it must be present and 2 to 100 characters long, labelled "team name" in
 * messages. UserIds and ModuleIds are not checked, so null or empty arrays pass.
 */
using FluentValidation;

namespace cyrelor.Application.Requests.Team
{
    public class CreateTeamRequestValidator : AbstractValidator<CreateTeamRequest>
    {
        public CreateTeamRequestValidator()
        {
            RuleFor(req => req.TeamName)
                .NotEmpty().WithMessage("{PropertyName} is required.")
                .MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters.")
                .MaximumLength(100).WithMessage("The {PropertyName} length must not be more than {MaxLength} characters.")
                .WithName("team name");
        }
    }
}
