/*
 * Listing lifecycle states 0 to 4, each with an explicit value and a Display name.
 */
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.Enums;

public enum ListingStatusEnum
{
  /// <summary>
  /// Pending is 0, so an unset ListingStatusEnum reads as Pending.
  /// </summary>
  [Display(Name = "Pending")]
  Pending = 0,

  [Display(Name = "Active")]
  Active = 1,

  [Display(Name = "Blocked")]
  Blocked = 2,

  [Display(Name = "Suspended")]
  Suspended = 3,

  [Display(Name = "Sold")]
  Sold = 4,
}
