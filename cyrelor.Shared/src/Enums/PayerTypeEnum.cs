/*
 * Payer categories numbered from 0, in an order that differs from ClaimTypesEnum.
 */
namespace cyrelor.Shared.Enums;

public enum PayerTypeEnum
{
  Commercial,
  NSA,
  Litigation,
  Arbitration,
  MVA,
  WC
}
