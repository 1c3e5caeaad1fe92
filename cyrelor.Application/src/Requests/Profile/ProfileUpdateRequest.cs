/*
 * Carries profile edits and validates them through LazyValidator with
 * ProfileUpdateRequestValidator, storing the result in ValidationResult. Only FullName is checked:
 * it must be present and 2 to 30 characters long. Organization and PhoneNo are optional and pass
 * unchecked.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.Profile;

public class ProfileUpdateRequest : BaseRequestWithValidation
{
    public string FullName { get; set; }
    public string? Organization { get; set; }
    public string? PhoneNo { get; set; }

    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<ProfileUpdateRequestValidator>(this);
    }
}

public class ProfileUpdateRequestValidator : AbstractValidator<ProfileUpdateRequest>
{
    public ProfileUpdateRequestValidator()
    {
        // WithName sets the label used in every message of this chain, so a blank name reads "full
        // name is required."
        RuleFor(req => req.FullName)
            .NotEmpty().WithMessage("{PropertyName} is required.")
            .MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters.")
            .MaximumLength(30).WithMessage("The {PropertyName} length must not be more than {MaxLength} characters.")
            .WithName("full name");
    }
}
