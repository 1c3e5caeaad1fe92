/*
 * Comment state with explicit values 0 and 1, and Display names.
 */
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.Enums;

public enum CommentStatusEnum
{
  [Display(Name = "Active")]
  Active = 0,

  [Display(Name = "Blocked")]
  Blocked = 1,
}
