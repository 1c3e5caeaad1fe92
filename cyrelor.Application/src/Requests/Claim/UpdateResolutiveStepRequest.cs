/*
 * Carries a resolutive step's Id and new text; ValidateAsync runs
 * UpdateResolutiveStepRequestValidator through LazyValidator and stores the outcome in
 * ValidationResult.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Messages;

namespace cyrelor.Application.Requests.Claim;
public class UpdateResolutiveStepRequest : BaseRequestWithValidation
{
    public Guid Id { get; set; }
    /// <summary>
    /// null! silences the nullable warning only; NotEmpty still rejects null, empty or whitespace
    /// text.
    /// </summary>
    public string ResolutiveStep { get; set; } = null!;
    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<UpdateResolutiveStepRequestValidator>(this);
    }
}
public class UpdateResolutiveStepRequestValidator : AbstractValidator<UpdateResolutiveStepRequest>
{
    public UpdateResolutiveStepRequestValidator()
    {
        RuleFor(req => req.ResolutiveStep)
           .NotEmpty()
           .WithMessage("{PropertyName} is required.");

    }
}
