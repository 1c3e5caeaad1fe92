/*
 * OTP delivery channels; Phone has the same value as WhatsApp, which is 2.
 */
namespace cyrelor.Shared.Enums;

public enum OTPChannels
    {
      SMS,
      Email,
      WhatsApp,
      Phone = WhatsApp
    }
