/*
 * Covers workload management rules: batch or single add, update, delete and status toggle, reads
 * by id or role id, a full list, a paged sorted search, and a role-based search bounded by dates.
 */
using cyrelor.Application.Requests.WorkLoadManagement;
using cyrelor.Application.Responses.WorkLoadManagement;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces
{
    public interface IWorkLoadManagementService : IAppService
    {
        Task<ApiResult> AddWorkLoadRulesAsync(List<CreateWorkLoadManagementRequest> workloadManagementList);
        Task<ApiResult> AddSingleWorkLoadRuleAsync(CreateWorkLoadManagementRequest workloadManagementList);
        Task<ApiResult<List<WorkLoadResponse>>> GetWorkLoadManagement();
        /// <summary>
        /// Sorting follows the orderBy column, descending unless orderByDesc is false.
        /// </summary>
        Task<ApiResult<SearchPageResponse<WorkloadManagementSearchOptions>>> GetWorkLoadManagementByFilter(SearchPageRequest<WorkloadManagementSearchOptions> request, OrderByEnums.GetWorkLoadManagementOrderBy orderBy, bool orderByDesc = true);
        Task<ApiResult<WorkLoadResponse>> GetWorkLoadManagementByRoleId(Guid roleId);
        Task<ApiResult<WorkLoadResponse>> GetWorkLoadManagementById(Guid id);
        Task<ApiResult> UpdateWorkloadRuleStatus(Guid id, bool status);
        Task<ApiResult> DeleteWorkloadRule(Guid id);
        Task<ApiResult> UpdateWorkLoadManagementRule(UpdateWorkLoadManagementRequest workLoadManagementRule);
        /// <summary>
        /// startDate and endDate are optional strings that default to null, so callers may omit
        /// either bound.
        /// </summary>
        Task<ApiResult<SearchPageResponse<WorkLoadSearchOptions>>> GetWorkLoadManagementRoleBased(SearchPageRequest<WorkLoadSearchOptions> request, string? startDate = null, string? endDate = null);
    }
}
