/*
 * Carries the data for creating a user and checks it with CreateUserRequestValidator when
 * ValidateAsync runs, storing the outcome in ValidationResult. Only the user name, email, phone
 * number and assigned module ids are checked; the other fields pass through as sent.
 */
using FluentValidation;
using cyrelor.Application.Requests;
using cyrelor.Shared;
using cyrelor.Shared.Messages;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.User
{
    public class CreateUserRequest : BaseRequestWithValidation
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public Guid RoleID { get; set; }
        public string Designation { get; set; }
        public bool IsActive { get; set; }
        public Guid[] TeamsIds { get; set; }
        public string CountryCode { get; set; }
        public string PhoneNumber { get; set; }
        public Guid[] AssignedModuleIds { get; set; }
        public Guid[] AssignedPayerTypeIds { get; set; }
        public override async Task ValidateAsync() =>
           ValidationResult = await LazyValidator.ValidateAsync<CreateUserRequestValidator>(this);
    }
    public class CreateUserRequestValidator : AbstractValidator<CreateUserRequest>
    {
        public CreateUserRequestValidator()
        {
            // FluentValidation fills the {PropertyName} and {MinLength} placeholders when it
            // builds the message, so a one-character name reports a minimum of 2.
            RuleFor(req => req.UserName).NotEmpty().WithMessage("{PropertyName} is required.").MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");
            RuleFor(req => req.Email).NotEmpty().WithMessage("{PropertyName} is required.").MinimumLength(2).WithMessage("The {PropertyName} length must not be less than {MinLength} characters.");
            RuleFor(req => req.PhoneNumber).NotEmpty().WithMessage("{PropertyName} is required.");
            // The null test keeps Must from throwing when the array is missing, since NotEmpty
            // already reports that case. An array holding only Guid.Empty passes NotEmpty but
            // fails the Must rule.
            RuleFor(req => req.AssignedModuleIds)
           .NotEmpty().WithMessage("At least one module ID is required")
           .Must(ids => ids == null || ids.All(id => id != Guid.Empty))
           .WithMessage("Module IDs cannot contain empty GUIDs");
        }
    }
}
