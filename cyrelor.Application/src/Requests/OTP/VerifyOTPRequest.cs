/*
 * Carries the id of a sent code and the code to check, along with the same contact and purpose
 * fields as sending. ValidateAsync runs VerifyOTPRequestValidator through LazyValidator and stores
 * the outcome in ValidationResult.
 */
using FluentValidation;
using cyrelor.Shared;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Messages;
using System;
using System.Threading.Tasks;

namespace cyrelor.Application.Requests.OTP;

public class VerifyOTPRequest : BaseRequestWithValidation
{
    public Guid OTPId { get; set; }
    public string Code { get; set; }                                                                

    public string PhoneNumber { get; set; }
    public string Email { get; set; }
    public OTPFor OTPFor { get; set; }
    public OTPChannels Channel { get; set; }

    public override async Task ValidateAsync()
    {
        ValidationResult = await LazyValidator.ValidateAsync<VerifyOTPRequestValidator>(this);
    }
}
