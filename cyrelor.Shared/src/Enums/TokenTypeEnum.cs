/*
 * Lists token kinds with explicit numbers, each tagged with a display name that repeats its member
 * name.
 */
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.Enums;

/// <summary>
/// Explicit values keep stored token types fixed.
/// </summary>
public enum TokenTypeEnum
{
  /// <summary>
  /// Renaming a member keeps its number and this display text unchanged.
  /// </summary>
  [Display(Name = "Auth")]
  Auth = 0,

  [Display(Name = "ResetPassword")]
  ResetPassword = 1,

  [Display(Name = "AccountVerification")]
  AccountVerification = 2,

  [Display(Name = "Bearer")]
  Bearer = 3,

  [Display(Name = "Access")]
  Access = 4,

  [Display(Name = "EmailValidation")]
  EmailValidation = 5,

  [Display(Name = "VerifyEmail")]
  VerifyEmail = 6,
}
