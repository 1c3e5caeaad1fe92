using System.ComponentModel.DataAnnotations;
using cyrelor.Shared.Abstractions;

namespace cyrelor.Shared.Enums.User;

/// <summary>
/// InActive is 0, so an unset status reads as inactive.
/// </summary>
public enum UserStatus
{
  [Display(Name = "InActive")]
  InActive = 0,

  [Display(Name = "Active")]
  Active = 1,

  /// <summary>
  /// Another name of Active: verification and reset set Confirmed, login asks IsActive().
  /// </summary>
  [Display(Name = "Active")]
  Confirmed = Active,
}
