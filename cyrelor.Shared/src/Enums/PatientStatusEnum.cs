/*
 * Patient processing state, where Processing is 0 and is the default.
 */
namespace cyrelor.Shared.Enums;

public enum PatientStatusEnum
  {
    Processing,
    Processed
  }
