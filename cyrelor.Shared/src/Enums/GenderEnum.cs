/*
 * Gender values 0 to 2, each with a Display name matching the member.
 */
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.Enums;

public enum GenderEnum
{
  [Display(Name = "Male")]
  Male = 0,

  [Display(Name = "Female")]
  Female = 1,

  [Display(Name = "Others")]
  Others = 2,
}
