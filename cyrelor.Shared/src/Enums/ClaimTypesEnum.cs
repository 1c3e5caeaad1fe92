/*
 * Claim categories, with UnIdentified last at 6.
 */
namespace cyrelor.Shared.Enums;

public enum ClaimTypesEnum
  {
    Commercial,
    MVA,
    WC,
    Arbitration,
    Litigation,
    NSA,
    UnIdentified
  }
