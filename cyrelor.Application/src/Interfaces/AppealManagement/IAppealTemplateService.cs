/*
 * Defines the appeal template contract: create, update, status toggle, read and delete by id, file
 * upload, a paged template search under a payer type, a placeholder list, and a paged payer type
 * search within a module.
 */
using Microsoft.AspNetCore.Http;
using cyrelor.Application.Requests.AppealManagement.AppealTemplate;
using cyrelor.Application.Responses.AppealManagement;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.AppealManagement
{
    public interface IAppealTemplateService : IAppService
    {
        Task<ApiResult<bool>> AddAppealTemplate(CreateAppealTemplateRequest request);
        /// <summary>
        /// Receives the uploaded file as an ASP.NET Core IFormFile, together with the template name
        /// it belongs to.
        /// </summary>
        Task<ApiResult<UploadAppealTemplateResponse>> UploadAppealTemplateFile(IFormFile file, string templateName);
        Task<ApiResult<bool>> UpdateAppealTemplate(UpdateAppealTemplateRequest request);
        Task<ApiResult<bool>> UpdateAppealTemplateStatus(Guid id, bool status);
        Task<ApiResult<AppealTemplate>> GetAppealTemplateById(Guid id);
        Task<ApiResult<bool>> DeleteAppealTemplate(Guid id);
        Task<ApiResult<SearchPageResponse<AppealTemplateSearchOptions>>> GetAppealTemplatesByFilter(SearchPageRequest<AppealTemplateSearchOptions> request, Guid payertypeId);
        Task<ApiResult<List<EmbeddedValueDto>>> GetAllPlaceholders();
        /// <summary>
        /// Results are ordered by the chosen payer type column, descending by default.
        /// </summary>
        Task<ApiResult<SearchPageResponse<PayerTypeSearchOptions>>> GetFilteredPayerTypes(SearchPageRequest<PayerTypeSearchOptions> request, Guid moduleId, OrderByEnums.GetPayerTypeTemplateOrderBy orderBy, bool orderByDesc = true);
    }
}
