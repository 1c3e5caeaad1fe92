/*
 * Search fields for appeal templates; CreatedAt is an alias of CreatedDate.
 */
namespace cyrelor.Shared.Enums;
  public enum AppealTemplateSearchOptions
  {
    All,
    TemplateName,
    CreatedBy,
    CreatedDate,
    CreatedAt = CreatedDate
  }
