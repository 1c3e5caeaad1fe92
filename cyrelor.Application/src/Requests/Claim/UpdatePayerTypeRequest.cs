/*
 * Carries a payer type's Id and new Type name; ValidateAsync runs UpdatePayerTypeRequestValidator
 * through LazyValidator, which only requires Type to be non-blank and sets no length limits.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;
public class UpdatePayerTypeRequest : BaseRequestWithValidation
{
    public Guid Id { get; set; }
    public string Type { get; set; } = null!;
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<UpdatePayerTypeRequestValidator>(this);
    }
}
public class UpdatePayerTypeRequestValidator : AbstractValidator<UpdatePayerTypeRequest>
{
    public UpdatePayerTypeRequestValidator()
    {
        RuleFor(req => req.Type)
           .NotEmpty()
           .WithMessage("{PropertyName} is required.");

    }
}
