/*
 * Checks an UpdateUserRequest: the user name must have at least 2 characters, the email must be
 * well formed, and the role id and phone number must be non-empty. At least one module id must be
 * assigned, with no empty Guid among them. Messages are built from ValidationMessages templates,
 * which leave the {PropertyName} and {MinLength} placeholders for FluentValidation to fill.
 */
using FluentValidation;
using cyrelor.Shared.Validations;

namespace cyrelor.Application.Requests.User;

public class UpdateUserRequestValidator : AbstractValidator<UpdateUserRequest>
{
    public UpdateUserRequestValidator()
    {
        RuleFor(req => req.UserName)
            .NotEmpty().WithMessage(string.Format(ValidationMessages.IsRequired, "{PropertyName}"))
            .MinimumLength(2).WithMessage(string.Format(ValidationMessages.MinimumLength, "{PropertyName}", "{MinLength}"));

        RuleFor(req => req.Email)
            .NotEmpty().WithMessage(string.Format(ValidationMessages.IsRequired, "{PropertyName}"))
            .EmailAddress().WithMessage(ValidationMessages.InvalidEmailAddress);

        RuleFor(req => req.RoleID).NotEmpty().WithMessage(string.Format(ValidationMessages.IsRequired, "{PropertyName}"))
            .NotEqual(Guid.Empty).WithMessage(string.Format(ValidationMessages.InvalidAttribute, "{PropertyName}"));

        RuleFor(req => req.PhoneNumber)
            .NotEmpty().WithMessage(string.Format(ValidationMessages.IsRequired, "{PropertyName}"));

        RuleFor(req => req.AssignedModuleIds)
            .NotEmpty()
            .WithMessage("At least one module ID is required")
            .Must(ids => ids == null || ids.All(id => id != Guid.Empty))
            .WithMessage("Module IDs cannot contain empty GUIDs");
    }
}
