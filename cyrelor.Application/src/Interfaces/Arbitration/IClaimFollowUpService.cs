/*
 * Defines the claim follow-up contract. Create returns the new ClaimFollowUp entity, update and
 * delete report a bool, and reads cover single lookups, a full list and a paged filtered search.
 */
using cyrelor.Application.Requests.Arbitration;
using cyrelor.Application.Responses.Arbitration;
using cyrelor.Application.Services.Arbitration;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.Arbitration;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.Arbitration
{
    public interface IClaimFollowUpService : IAppService
    {
        Task<ApiResult<ClaimFollowUp>> CreateNewClaimFollowUp(CreateClaimFollowUpRequest ClaimFollowUp);
        Task<ApiResult<bool>> UpdateClaimFollowUp(UpdateClaimFollowUpRequest ClaimFollowUp);
        Task<ApiResult<bool>> DeleteClaimFollowUp(Guid id);
        Task<ApiResult<ClaimFollowUpResponse>> GetClaimFollowUpById(Guid id);
        Task<ApiResult<List<ClaimFollowUp>>> GetAllClaimFollowUps();
        Task<ApiResult<SearchPageResponse<ClaimFollowUpSearchOptions>>> GetClaimFollowUpsByFilter(SearchPageRequest<ClaimFollowUpSearchOptions> request);
        /// <summary>
        /// Returns payer types for a dropdown, narrowed to the given module id.
        /// </summary>
        Task<ApiResult<List<EmbeddedValueDto>>> GetPayerTypesForDDL(Guid moduleId);
        /// <summary>
        /// Yields a string result for the follow-up package identified by id.
        /// </summary>
        Task<ApiResult<string>> DownloadClaimFollowUpPackage(Guid id);
    }
}
