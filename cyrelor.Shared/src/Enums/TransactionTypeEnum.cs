using System.ComponentModel.DataAnnotations;

namespace cyrelor.Shared.Enums;

/// <summary>
/// Credit is 0 and Debit is 1; values are fixed.
/// </summary>
public enum TransactionTypeEnum
{
  [Display(Name = "Credit")]
  Credit = 0,

  [Display(Name = "Debit")]
  Debit = 1,
}
