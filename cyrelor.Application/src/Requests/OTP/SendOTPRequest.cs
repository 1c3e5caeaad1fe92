/*
 * Carries a request to send a one-time code and validates it: ValidateAsync runs
 * SendOTPRequestValidator through LazyValidator and stores the result in ValidationResult. The
 * validator needs OTPFor and a defined Channel. It checks that Email is present and address-shaped
 * only on the Email channel, and that PhoneNumber is present only on WhatsApp.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Messages;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.OTP;

public class SendOTPRequest : BaseRequestWithValidation
{
    public string PhoneNumber { get; set; }
    public string Email { get; set; }
    public OTPFor OTPFor { get; set; }
    public OTPChannels Channel { get; set; }

    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<SendOTPRequestValidator>(this);
    }
}

public class SendOTPRequestValidator : AbstractValidator<SendOTPRequest>
{
    public SendOTPRequestValidator()
    {
        // NotEmpty on an enum rejects its default (zero) value.
        RuleFor(req => req.OTPFor)
            .NotEmpty()
            .WithMessage("{PropertyName} is required.");

        RuleFor(req => req.Channel)
            .IsInEnum()
            .WithMessage("{PropertyName} is required.");

        RuleFor(req => req.Email)
            .NotEmpty()
            .WithMessage("{PropertyName} is required.")
            .EmailAddress()
            .When(req => req.Channel == OTPChannels.Email);

        RuleFor(req => req.PhoneNumber)
            .NotEmpty()
            .WithMessage("{PropertyName} is required.")
            .When(req => req.Channel == OTPChannels.WhatsApp);
    }
}
