/*
 * Kind of client, either a practice or an individual.
 */
namespace cyrelor.Shared.Enums;

public enum ClientTypeEnum
  {
    Practice,
    Individual
  }
