/*
 * A search option set with a single member, All, which is 0.
 */
namespace cyrelor.Shared.Enums;
  public enum BaseSearchOptions
  {
    All
  }
