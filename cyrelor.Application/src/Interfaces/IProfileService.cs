/*
 * Declares the profile contract for reading, updating and deleting the profile and for changing
 * its password, picture and email.
 */
using cyrelor.Application.Requests.Profile;
using cyrelor.Application.Responses.Profile;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces
{
    public interface IProfileService : IAppService
    {
        Task<ApiResult<ProfileResponse>> UpdateProfile(ProfileUpdateRequest request);
        /// <summary>
        /// GetProfile and DeleteProfile take no identifier, so a caller cannot choose through this
        /// interface which profile they act on.
        /// </summary>
        Task<ApiResult<ProfileResponse>> GetProfile();
        Task<ApiResult> DeleteProfile();
        Task<ApiResult> ChangePassword(ProfileChangePasswordRequest request);
        /// <summary>
        /// The picture update returns a ProfileResponse like UpdateProfile, whereas password
        /// validation and email changes report only success or failure.
        /// </summary>
        Task<ApiResult<ProfileResponse>> UpdateProfilePicture(ProfilePictureUpdateRequest request);
        Task<ApiResult> ValidatePassword(ProfileValidatePasswordRequest request);
        Task<ApiResult> UpdateEmail(ProfileUpdateEmailRequest request);
    }
}
