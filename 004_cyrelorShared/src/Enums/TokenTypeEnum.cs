using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.Enums;

/// <summary>
/// Explicit values keep stored token types fixed.
/// </summary>
public enum TokenTypeEnum
{
  [Display(Name = "Auth")]
  Auth = 0,

  [Display(Name = "ResetPassword")]
  ResetPassword = 1,

  [Display(Name = "AccountVerification")]
  AccountVerification = 2,
}
