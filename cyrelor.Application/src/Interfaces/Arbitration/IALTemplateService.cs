/*
 * Covers arbitration and litigation templates with create, update, read, delete and status toggle
 * by id, a paged filtered search and a dropdown list of embedded values.
 */
using cyrelor.Application.Requests.Arbitration.ArbitrationLitigationTemplate;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.Arbitration;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.Arbitration
{
    public interface IALTemplateService : IAppService
    {
        Task<ApiResult<bool>> AddALTemplate(CreateALTemplateRequest request);
        Task<ApiResult<bool>> UpdateALTemplate(UpdateALTemplateRequest request);
        Task<ApiResult<ArbitrationLitigationTemplate>> GetALTemplateById(Guid id);
        Task<ApiResult<bool>> DeleteALTemplate(Guid id);
        /// <summary>
        /// Takes only the paged request, with no separate module id or sort arguments.
        /// </summary>
        Task<ApiResult<SearchPageResponse<ALTemplateSearchOptions>>> GetALTemplatesByFilter(SearchPageRequest<ALTemplateSearchOptions> request);
        Task<ApiResult<bool>> UpdateALTemplateStatus(Guid id, bool status);
        Task<ApiResult<List<EmbeddedValueDto>>> GetALTemplatesForDDL();
    }
}
