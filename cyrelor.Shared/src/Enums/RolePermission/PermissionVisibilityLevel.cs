using System.Text.Json.Serialization;

namespace cyrelor.Shared.Enums.RolePermission;

/// <summary>
/// Serializes as the names "Self" or "All" in System.Text.Json rather than as numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PermissionVisibilityLevel
{
  Self=0,
  All=1,
  /// <summary>
  /// No matching permission: nothing is visible.
  /// </summary>
  None=2,
  /// <summary>
  /// Other names the code gives the two levels.
  /// </summary>
  OnlyMyProfile=Self,
  Level1=All,
  Visible=All,
  Same=Self,
  Global=All,
  /// <summary>
  /// A level ClaimService names (the dashboard treats it as All); no permission is given it.
  /// </summary>
  Team = 3,
  /// <summary>
  /// Other names ClaimService gives these members.
  /// </summary>
  full = All,
  limited = Self,
  AllRecords = All,
  OnlyMyData = Self,
  EntireData = All,
  MemberLevelData = Self,
  Personal = Self,
  Public = All,
  SelfOnly = Self,
  Branch = All,
  Own = Self,
  Deny = Self,
  Allow = All,
  Default = None
}
