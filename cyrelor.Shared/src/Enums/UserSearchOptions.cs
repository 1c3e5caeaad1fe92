/*
 * User search fields; the By aliases share values with UserName, Email and AssignedRole.
 */
namespace cyrelor.Shared.Enums;

public enum UserSearchOptions
  {
    All,
    UserName,
    Email,
    AssignedRole,
    AssignedModules,
    Designation,
    TeamName,
    /// <summary>
    /// ByDisplayName, 7, is the only By member with a value of its own.
    /// </summary>
    ByDisplayName,
    ByUserName = UserName,
    ByEmail = Email,
    ByRoleName = AssignedRole
  }
