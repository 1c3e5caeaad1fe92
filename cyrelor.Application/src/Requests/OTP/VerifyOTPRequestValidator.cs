/*
 * Requires Code, OTPFor and Channel, then requires the contact detail that matches the chosen
 * channel.
 */
using FluentValidation;
using cyrelor.Shared.Enums;

namespace cyrelor.Application.Requests.OTP;

public class VerifyOTPRequestValidator : AbstractValidator<VerifyOTPRequest>
{
    public VerifyOTPRequestValidator()
    {
        RuleFor(req => req.Code)
            .NotEmpty().WithMessage("{PropertyName} is required.");
        RuleFor(req => req.OTPFor)
         .NotEmpty().WithMessage("{PropertyName} is required.");
        RuleFor(req => req.Channel)
         .NotEmpty().WithMessage("{PropertyName} is required.");

       // The When condition covers the whole chain. For the Email channel the address must be
       // present and contain an @ that is neither first nor last. Other channels skip this rule
       // entirely.
       RuleFor( req => req.Email).NotEmpty().WithMessage("{PropertyName} is required.").EmailAddress(FluentValidation.Validators.EmailValidationMode.AspNetCoreCompatible).When(req => req.Channel == OTPChannels.Email);
        RuleFor(req => req.PhoneNumber).NotEmpty().WithMessage("{PropertyName} is required.").When(req => req.Channel == OTPChannels.Phone);
    }
}
