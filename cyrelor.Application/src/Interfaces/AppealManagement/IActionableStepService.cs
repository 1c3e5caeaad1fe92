/*
 * Declares the actionable step contract: create, update, read, delete and status toggle by id,
 * plus a paged filtered search and a dropdown list, both scoped by an app module id.
 */
using cyrelor.Application.Requests.AppealManagement.ActionableStep;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.UserAggregate;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.AppealManagement
{
    public interface IActionableStepService : IAppService
    {
        Task<ApiResult<bool>> AddActionableStep(CreateActionableStepRequest request);
        Task<ApiResult<bool>> UpdateActionableStep(UpdateActionableStepRequest request);
        Task<ApiResult<ActionableStep>> GetActionableStepById(Guid id);
        Task<ApiResult<bool>> DeleteActionableStep(Guid id);
        /// <summary>
        /// Paging and filter criteria come in the request. orderBy picks the sort column, and the
        /// sort is descending unless orderByDesc is passed as false.
        /// </summary>
        Task<ApiResult<SearchPageResponse<ActionableStepSearchOptions>>> GetActionableStepsByFilter(SearchPageRequest<ActionableStepSearchOptions> request, Guid appModuleId, OrderByEnums.ActionableStepOrderBy orderBy, bool orderByDesc = true);
        Task<ApiResult<bool>> UpdateActionableStepStatus(Guid id, bool status);
        Task<ApiResult<List<EmbeddedValueDto>>> GetActionableStepsForDDL(Guid appModuleId);
    }
}
