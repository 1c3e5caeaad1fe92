/*
 * Team search fields; the lowercase members are aliases, and Id equals All, which is 0.
 */
namespace cyrelor.Shared.Enums;
  public enum TeamSearchOptions
  {
    All,
    Name,
    CreatedAt,
    UserName,
    UpdatedAt,
    Id = All,
    name = Name,
    createdAt = CreatedAt,
    users = UserName,
    updatedAt = UpdatedAt
  }
