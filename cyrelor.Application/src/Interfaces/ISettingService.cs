/*
 * Declares reading and updating settings, each wrapping its typed response in ApiResult;
 * UpdateSettings takes a request and GetSettings takes no arguments.
 */
using MediatR;
using cyrelor.Application.Requests.Setting;
using cyrelor.Application.Responses.Setting;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces
{
    public interface ISettingService : IAppService
    {
       Task<ApiResult<UpdateSettingResponse>> UpdateSettings(UpdateSettingRequest request);

        Task<ApiResult<GetSettingResponse>> GetSettings();
    }
}
