/*
 * Returns the id of a sent one-time code with its delivery channel.
 */
using cyrelor.Shared.Enums;

namespace cyrelor.Application.Responses.OTP
{
    public class SendOTPResponse
    {
        public Guid OTPId {  get; set; }

        public OTPChannels Channel { get; set; }
    }
}
