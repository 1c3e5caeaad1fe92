/*
 * Defines the appeal service contract: appeal create, update, delete and reads, claim details for
 * an appeal, template filling and replacement, package download, and module-scoped payer type
 * lists. Create returns the Appeal entity itself, while update and delete report only a bool flag.
 */
using cyrelor.Application.Requests.AppealManagement;
using cyrelor.Application.Responses.AppealManagement;
using cyrelor.Application.Services.AppealManagement;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.AppealManagement
{
    public interface IAppealService : IAppService
    {
        Task<ApiResult<Domain.Entities.AppealManagement.Appeal>> CreateNewAppeal(CreateAppealRequest appeal);
        Task<ApiResult<bool>> UpdateAppeal(UpdateAppealRequest appeal);
        Task<ApiResult<bool>> DeleteAppeal(Guid id);
        Task<ApiResult<AppealResponse>> GetAppealById(Guid id);
        Task<ApiResult<List<Domain.Entities.AppealManagement.Appeal>>> GetAllAppeals();
        Task<ApiResult<AppealClaimResponse>> GetClaimDetailsForAppeal(Guid claimId);
        Task<ApiResult<SearchPageResponse<AppealSearchOptions>>> GetAppealsByFilter(SearchPageRequest<AppealSearchOptions> request);
        /// <summary>
        /// The claim argument is nullable, so a template can be requested with only the template id
        /// and claim id.
        /// </summary>
        Task<ApiResult<FilledTemplateResponse>> FetchPreFilledTemplate(Guid templateId, Guid claimId, CreateClaimForAppealRequest? claim);
        Task<ApiResult<FilledTemplateResponse>> ReplaceAppealFilledTemplate(UpdateFilledAppealTemplateRequest request);
        Task<ApiResult<string>> DownloadAppealPackage(Guid id);
        /// <summary>
        /// Combines an app module id, a payer type id and a tab selection with the paged search
        /// request, whereas GetAppealsByFilter takes only the request.
        /// </summary>
        Task<ApiResult<SearchPageResponse<AppealSearchOptions>>> GetFilteredDynamicAppeals(Guid appModuleId, Guid payerTypeId, TabbedAppealSearchOptions tabbedAppealSearchOption, SearchPageRequest<AppealSearchOptions> request);
        Task<ApiResult<List<EmbeddedValueDto>>> GetPayerTypesForDDL(Guid moduleId);
    }
}
