/*
 * Covers appeal scripts with create, update, read, delete and status toggle by id, a paged
 * filtered search and a dropdown list, none of them taking a module id.
 */
using cyrelor.Application.Requests.AppealManagement.AppealScript;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.AppealManagement
{
    public interface IAppealScriptService : IAppService
    {
        Task<ApiResult<bool>> AddAppealScript(CreateAppealScriptRequest request);
        Task<ApiResult<bool>> UpdateAppealScript(UpdateAppealScriptRequest request);
        Task<ApiResult<AppealScript>> GetAppealScriptById(Guid id);
        Task<ApiResult<bool>> DeleteAppealScript(Guid id);
        /// <summary>
        /// Sorting follows the orderBy column and defaults to descending order when orderByDesc is
        /// omitted.
        /// </summary>
        Task<ApiResult<SearchPageResponse<AppealScriptSearchOptions>>> GetAppealScriptsByFilter(SearchPageRequest<AppealScriptSearchOptions> request, OrderByEnums.AppealScriptsOrderBy orderBy, bool orderByDesc = true);
        Task<ApiResult<bool>> UpdateAppealScriptStatus(Guid id, bool status);
        Task<ApiResult<List<EmbeddedValueDto>>> GetAppealScriptsForDDL();
    }
}
