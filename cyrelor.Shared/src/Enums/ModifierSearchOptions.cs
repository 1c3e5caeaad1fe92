/*
 * Search fields for modifiers; CreationDate is an alias of CreatedAt.
 */
namespace cyrelor.Shared.Enums;

public enum ModifierSearchOptions
  {
    All,
    Name,
    CreatedBy,
    CreatedAt,
    CreationDate = CreatedAt
  }
