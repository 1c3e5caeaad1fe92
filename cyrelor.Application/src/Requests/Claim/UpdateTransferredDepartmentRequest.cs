/*
 * Carries a transferred department's Id and new name; ValidateAsync runs
 * UpdateTransferredDepartmentRequestValidator through LazyValidator and stores the outcome in
 * ValidationResult.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;
public class UpdateTransferredDepartmentRequest : BaseRequestWithValidation
{
    public Guid Id { get; set; }
    public string Department { get; set; } = null!;
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<UpdateTransferredDepartmentRequestValidator>(this);
    }
}
public class UpdateTransferredDepartmentRequestValidator : AbstractValidator<UpdateTransferredDepartmentRequest>
{
    public UpdateTransferredDepartmentRequestValidator()
    {
        // Only Department is checked: it must contain non-whitespace text, and no length limit
        // applies.
        RuleFor(req => req.Department)
           .NotEmpty()
           .WithMessage("{PropertyName} is required.");

    }
}
