/*
 * Search fields for templates; CreatedAt is another name for CreatedDate, with the same value.
 */
namespace cyrelor.Shared.Enums;

public enum ALTemplateSearchOptions
{
  All,
  TemplateName,
  CreatedBy,
  CreatedDate,
  CreatedAt = CreatedDate
}
