/*
 * Item condition with explicit values 0 and 1, and Display names.
 */
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.Enums;

public enum ConditionStatusEnum
{
  [Display(Name = "New")]
  New = 0,

  [Display(Name = "Used")]
  Used = 1,
}
