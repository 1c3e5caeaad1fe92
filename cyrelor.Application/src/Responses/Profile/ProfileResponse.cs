/*
 * Carries a user's profile for a response: name, email, username and image are fixed at
 * construction, while organization, phone, role and permissions remain settable afterwards.
 */
using cyrelor.Application.Responses.Permission;

namespace cyrelor.Application.Responses.Profile;

public sealed class ProfileResponse
{
    #region Properties

    public string FullName { get; }
    public string Email { get; }
    public string Username { get; }
    public string? ProfileImage { get; }
    /// <summary>
    /// Unlike the four properties above, these have public setters, so callers can overwrite them
    /// after construction.
    /// </summary>
    public string? Organization { get; set; }
    public string? Phone { get; set; }
    public Guid RoleId { get; set; }
    public string? RoleName { get; set; }
    public List<PermissionsByMainModule> AllPermissions { get; set; }

    #endregion

    #region Constructors

    public ProfileResponse(
        string fullName,
        string email,
        string username,
        string? profileImage,
        string? organization,
        string? phone,
        Guid roleId,
        string? roleName)
    {
        FullName = fullName;
        Email = email;
        Username = username;
        ProfileImage = profileImage;
        Organization = organization;
        Phone = phone;
        RoleId = roleId;
        RoleName = roleName;
        // Starts as an empty list rather than null, and the constructor never fills it.
        AllPermissions = new List<PermissionsByMainModule>();
    }

    #endregion
}
