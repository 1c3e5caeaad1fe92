/*
 * Serves the signed-in user's own account. Each public method loads the user through CurrentUser,
 * which matches the session's user id within the tenant and includes the role, and answers
 * unauthorized when nothing is found. Changes go through the User's setters and are stored with
 * SaveChangesAsync. ToResponse builds the returned profile and turns the stored picture path into
 * a link from the file storage service. GetProfile adds the permissions by calling the permission
 * service once per main module. Every public method catches exceptions and returns them as a
 * server error carrying the inner exception's message when there is one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using cyrelor.Application.Interfaces;
using cyrelor.Application.Requests.Permission;
using cyrelor.Application.Requests.Profile;
using cyrelor.Application.Responses.Permission;
using cyrelor.Application.Responses.Profile;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Domain.Entities.UserAggregate.Events.ProfileEvents;
using cyrelor.Domain.ValueObjects;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.Data.Context;
using cyrelor.Infrastructure.Extensions;
using cyrelor.Infrastructure.Security.CurrentUserExtract;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Services
{
    /// <summary>
    /// The signed-in user's own profile: details, permissions, password, picture and e-mail.
    /// </summary>
    public class ProfileService : IProfileService, IAppService
    {
        private readonly DatabaseContext _context;
        private readonly ICurrentUserProvider _currentUser;
        private readonly ITenantProvider _tenantProvider;
        private readonly IHashService _hashService;
        private readonly IFileStorageService _fileStorageService;
        private readonly IPermissionService _permissionService;
        private readonly IConfiguration _configuration;

        public ProfileService(DatabaseContext context, ICurrentUserProvider currentUser, ITenantProvider tenantProvider, IHashService hashService,
            IFileStorageService fileStorageService, IPermissionService permissionService, IConfiguration configuration)
        {
            _context = context;
            _currentUser = currentUser;
            _tenantProvider = tenantProvider;
            _hashService = hashService;
            _fileStorageService = fileStorageService;
            _permissionService = permissionService;
            _configuration = configuration;
        }

        /// <summary>
        /// The profile with a signed link to the picture and the role's permissions, grouped per
        /// main module.
        /// </summary>
        public async Task<ApiResult<ProfileResponse>> GetProfile()
        {
            try
            {
                var user = await CurrentUser();
                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                var profile = await ToResponse(user);
                // Main modules are read in Index order, so AllPermissions follows that order.
                var mainModules = await _context.AppModules.Where(m => m.IsMainModule).FilterByTenant(_tenantProvider)
                    .OrderBy(m => m.Index).ToListAsync();
                foreach (var mainModule in mainModules)
                {
                    // A user without a role is queried with Guid.Empty. Any main module whose call
                    // fails is skipped, whether for an unknown role, no permissions or a caught
                    // error, so the profile is still returned.
                    var permissions = await _permissionService.GetPermissionsByRole(new PermissionsByRoleRequest { mainModuleId = mainModule.Id, roleId = user.RoleId ?? Guid.Empty });
                    if (permissions.IsSuccess)
                        profile.AllPermissions.Add(new PermissionsByMainModule { MainModuleName = mainModule.Title, Permissions = permissions.Value });
                }
                return ApiResult.ResponseSuccess(profile);
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        public async Task<ApiResult<ProfileResponse>> UpdateProfile(ProfileUpdateRequest request)
        {
            try
            {
                // Validation runs before the user lookup, so invalid input gets a bad request even
                // when there is no session.
                await request.ValidateAsync();
                if (!request.IsValid)
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                }
                var user = await CurrentUser();
                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                user.SetFullName(request.FullName);
                // A null Organization or PhoneNo is stored as an empty string rather than null,
                // while FullName is passed as given.
                user.SetOrganization(request.Organization ?? "");
                user.SetPhohneNo(request.PhoneNo ?? "");
                await _context.SaveChangesAsync();

                // The response is built after the save from the same tracked user, so it shows the
                // new values.
                return ApiResult.ResponseSuccess(await ToResponse(user));
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Soft-deletes the signed-in user.
        /// </summary>
        public async Task<ApiResult> DeleteProfile()
        {
            try
            {
                var user = await CurrentUser();
                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                // Only the flag is set; the row stays in the table.
                user.IsDeleted = true;
                await _context.SaveChangesAsync();
                return ApiResult.ResponseSuccess("Your profile has been deleted successfully.");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Takes the new password when the old one matches, and mails the user that it changed.
        /// </summary>
        public async Task<ApiResult> ChangePassword(ProfileChangePasswordRequest request)
        {
            try
            {
                await request.ValidateAsync();
                if (!request.IsValid)
                {
                    return ApiResult.ResponseBadRequest(new ErrorList(request.ValidationResult.Errors));
                }
                var user = await CurrentUser();
                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                // Compare checks the plain old password against the stored hash. On a mismatch
                // nothing is changed or saved.
                if (!_hashService.Compare(request.OldPassword, user.HashedPassword))
                    return ApiResult.ResponseBadRequest("The old password you entered is incorrect.");

                // The new hash and the PasswordChanged event are both set on the user before the
                // single save that follows.
                user.SetHashedPassword(_hashService.Hash(request.NewPassword));
                user.AddDomainEvent(new PasswordChanged(user));
                await _context.SaveChangesAsync();
                return ApiResult.ResponseSuccess("Your password has been changed successfully.");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Stores the picture under FilePaths:ProfileImages and keeps its path on the user.
        /// </summary>
        public async Task<ApiResult<ProfileResponse>> UpdateProfilePicture(ProfilePictureUpdateRequest request)
        {
            try
            {
                var user = await CurrentUser();
                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                // The stored name is a fresh Guid plus the uploaded file's extension. For example,
                // "me.jpg" becomes "<ProfileImages folder>/<new guid>.jpg", so uploads never share
                // a name. A missing configuration value makes Path.Combine throw, which the catch
                // turns into a server error.
                var profileImagePath = Path.Combine(_configuration["FilePaths:ProfileImages"], $"{Guid.NewGuid()}{Path.GetExtension(request.ProfileImage.FileName)}");
                // The result is dynamic, so Status is resolved at run time. Any Status other than
                // 200 returns a conflict, and the user keeps the old path because SetProfileImage
                // runs only after a successful upload.
                dynamic uploadResult = await _fileStorageService.UploadFileAsync(request.ProfileImage, profileImagePath);
                if (uploadResult.Status != 200)
                {
                    return ApiResult.ResponseConflict("Unable to update your profile image. Please upload a valid image file and try again.");
                }
                user.SetProfileImage(profileImagePath);
                await _context.SaveChangesAsync();

                return ApiResult.ResponseSuccess(await ToResponse(user));
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        public async Task<ApiResult> ValidatePassword(ProfileValidatePasswordRequest request)
        {
            try
            {
                var user = await CurrentUser();
                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                // A null password is compared as an empty string instead of being passed to
                // Compare as null.
                return _hashService.Compare(request.CurrentPassword ?? "", user.HashedPassword)
                    ? ApiResult.ResponseSuccess("Password is valid.")
                    : ApiResult.ResponseBadRequest("The password you entered is incorrect.");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        /// <summary>
        /// Moves the user to an address no account holds yet.
        /// </summary>
        public async Task<ApiResult> UpdateEmail(ProfileUpdateEmailRequest request)
        {
            try
            {
                var user = await CurrentUser();
                if (user == null)
                    return ApiResult.ResponseUnauthorized("There is no active user session found. Please log in to continue.");

                // The lookup has no FilterByTenant and includes the user's own row. Submitting the
                // address the user already has is therefore answered as taken.
                if (await _context.Users.AnyAsync(u => u.Email.Address == request.NewEmail))
                    return ApiResult.ResponseConflict($"The email '{request.NewEmail}' has already been taken.");

                user.SetEmail(request.NewEmail);
                await _context.SaveChangesAsync();
                return ApiResult.ResponseSuccess("Your email has been updated successfully.");
            }
            catch (Exception e)
            {
                return ApiResult.ResponseServerError(e.InnerException?.Message ?? e.Message);
            }
        }

        #region non-public-members

        /// <summary>
        /// Role is included so ToResponse can read Role?.Name. The result is null when the
        /// session's id matches no user of this tenant.
        /// </summary>
        private async Task<User?> CurrentUser()
        {
            var userInfo = _currentUser.GetCurrentUser();
            return await _context.Users.Include(u => u.Role).Where(u => u.Id == userInfo.Id).FilterByTenant(_tenantProvider).FirstOrDefaultAsync();
        }

        /// <summary>
        /// The picture is given as a signed link; none when the user has no picture or the link
        /// can't be made.
        /// </summary>
        private async Task<ProfileResponse> ToResponse(User user)
        {
            string? profileImage = null;
            if (!string.IsNullOrEmpty(user.ProfileImage))
            {
                // A link is requested on every response rather than stored. A Status other than
                // 200 leaves the picture null instead of failing the call.
                dynamic fileResponse = await _fileStorageService.GetFileUrlAsync(user.ProfileImage, 30);
                if (fileResponse.Status == 200)
                    profileImage = fileResponse.Location;
            }
            // A missing RoleId is returned as Guid.Empty, and the role name is null when the user
            // has no role.
            return new ProfileResponse(user.FullName, user.Email.Address, user.Username.UniqueName, profileImage,
                user.Organization, user.PhoneNo, user.RoleId ?? Guid.Empty, user.Role?.Name);
        }

        #endregion
    }
}
