/*
 * Declares account and token operations. Login, token refresh and registration each return a
 * TokenResponse. Resending the verification email, verifying an account, sending the
 * reset-password email, resetting a password and setting a password cover the account flows. All
 * of these are asynchronous and return ApiResult.
 */
using cyrelor.Application.Requests.AuthRequests.AccountVerification;
using cyrelor.Application.Requests.AuthRequests.ForgotPasswordValidator;
using cyrelor.Application.Requests.AuthRequests.LoginValidator;
using cyrelor.Application.Requests.AuthRequests.RefreshTokenValidator;
using cyrelor.Application.Requests.AuthRequests.RegisterValidator;
using cyrelor.Application.Requests.AuthRequests.ResetPasswordValidator;
using cyrelor.Application.Responses;
using cyrelor.Application.Responses.User;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Result;
using System.Threading.Tasks;

namespace cyrelor.Application.Interfaces
{
    public interface IAuthenticationService : IAppService
    {
        Task<ApiResult<TokenResponse>> AuthenticateAsync(LogInRequest request);
        Task<ApiResult<TokenResponse>> RefreshTokenAsync(RefreshTokenRequest request);
        Task<ApiResult<TokenResponse>> RegisterAsync(CustomRegisterRequest request);
        Task<ApiResult> ResendAccountVerificationEmailAsync(ResendAccountVerificationEmailRequest request);
        /// <summary>
        /// Verification returns a UserVerifyResponse instead of the bare ApiResult used by the
        /// other email flows.
        /// </summary>
        Task<ApiResult<UserVerifyResponse>> VerifyAccountAsync(AccountVerificationRequest request);
        Task<ApiResult> SendResetPasswordEmailAsync(ForgotPasswordRequest request);
        Task<ApiResult> ResetPasswordAsync(ResetPasswordRequest request);
        Task<ApiResult> SetPasswordAsync(SetPasswordRequest request);

        /// <summary>
        /// The only synchronous member returns a Token directly, without an ApiResult.
        /// TokenTypeEnum sets its type for the given User.
        /// </summary>
        Token GenerateVerificationToken(User user, TokenTypeEnum tokenType);
    }
}
