/*
 * OTP purposes numbered from 1, so default(OTPFor), which is 0, is not a named member.
 */
namespace cyrelor.Shared.Enums;

public enum OTPFor
    {
      ProfileChangePassword = 1,
      ProfileEmailChangeOldEmailOTP,
      ProfileEmailChangeNewEmailOTP,
      TwoFactorAuthenticationOTP
    }
