using FluentValidation;

namespace cyrelor.Application.Requests.Team
{
    /// <summary>
    /// Renaming allows at most 100 characters, the same as creation, so a name that was
    /// accepted at creation also passes here.
    /// </summary>
    public class UpdateTeamRequestValidator : AbstractValidator<UpdateTeamRequest>
    {
        public UpdateTeamRequestValidator()
        {
            // NotEmpty on a Guid rejects Guid.Empty, so an Id missing from the body fails.
            RuleFor(req => req.Id)
                .NotEmpty();

            RuleFor(req => req.TeamName)
                .NotEmpty().WithMessage("{PropertyName} is required.")
                .MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters.")
                .MaximumLength(100).WithMessage("The {PropertyName} length must not be more than {MaxLength} characters.")
                .WithName("team name");
        }
    }
}
