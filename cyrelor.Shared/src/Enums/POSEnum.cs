/*
 * Place-of-service codes stored as the codes themselves, 21 to 24; 0 is unnamed.
 */
namespace cyrelor.Shared.Enums;

public enum POSEnum
{
  TwentyOne = 21,
  TwentyTwo = 22,
  TwentyThree = 23,
  TwentyFour = 24,
}
