/*
 * Declares the one-time password contract: sending and verifying, each taking a request object and
 * returning a typed response inside ApiResult.
 */
using cyrelor.Application.Requests.OTP;
using cyrelor.Application.Responses.OTP;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;
using System.Threading.Tasks;

namespace cyrelor.Application.Interfaces
{
    public interface IOTPService : IAppService
    {
        Task<ApiResult<SendOTPResponse>> SendOTP(SendOTPRequest request);
        Task<ApiResult<VerifyOTPResponse>> VerifyOTP(VerifyOTPRequest request);
    }
}
