/*
 * Practice divisions, where D1 is 0 and D2 is 1.
 */
namespace cyrelor.Shared.Enums;

public enum PracticeDivisionEnum
  {
    D1,
    D2
  }
