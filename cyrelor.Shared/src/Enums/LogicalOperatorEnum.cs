/*
 * Logical operator used to join conditions, where AND is 0 and OR is 1.
 */
namespace cyrelor.Shared.Enums;

public enum LogicalOperatorEnum
  {
    AND,
    OR,
  }
