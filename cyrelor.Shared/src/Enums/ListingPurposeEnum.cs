/*
 * Listing purpose: for sale is 0, for rent is 1.
 */
using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.Enums;

public enum ListingPurposeEnum
{
  [Display(Name = "ForSale")]
  ForSale = 0,

  [Display(Name = "ForRent")]
  ForRent = 1,
}
