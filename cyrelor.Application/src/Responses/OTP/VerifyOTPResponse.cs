/*
 * Reports a verification outcome, held as text, with its channel.
 */
using cyrelor.Shared.Enums;

namespace cyrelor.Application.Responses.OTP
{
    public class VerifyOTPResponse
    {
        public string Verified { get; set; } 

        public OTPChannels Channel { get; set; }
    }
}
