/*
 * Defines the payment validation fee schedule rule contract. Create returns the saved
 * FeeScheduleRule, other writes report a bool, and reads cover lookup by id, a module-scoped paged
 * search and dropdown lists.
 */
using cyrelor.Application.Requests.PaymentValidation.FeeScheduleRule;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.PaymentValidation
{
    public interface IFeeScheduleRuleService : IAppService
    {
        Task<ApiResult<FeeScheduleRule>> AddFeeScheduleRule(CreateFeeScheduleRuleRequest request);
        Task<ApiResult<bool>> UpdateFeeScheduleRule(UpdateFeeScheduleRuleRequest request);
        Task<ApiResult<FeeScheduleRule>> GetFeeScheduleRuleById(Guid id);
        Task<ApiResult<bool>> DeleteFeeScheduleRule(Guid id);
        /// <summary>
        /// Scoped to appModuleId and sorted by the orderBy column, descending unless orderByDesc is
        /// false.
        /// </summary>
        Task<ApiResult<SearchPageResponse<FeeScheduleRuleSearchOptions>>> GetFeeScheduleRulesByFilter(SearchPageRequest<FeeScheduleRuleSearchOptions> request, Guid appModuleId, OrderByEnums.GetMerFeeRulesOrderBy orderBy, bool orderByDesc = true);
        Task<ApiResult<bool>> UpdateFeeScheduleRuleStatus(Guid id, bool status);
        Task<ApiResult<List<EmbeddedValueDto>>> GetFeeScheduleRulesForDDL();
        /// <summary>
        /// States and bundling logics are offered as dropdown lists of EmbeddedValueDto alongside
        /// the rules themselves.
        /// </summary>
        Task<ApiResult<List<EmbeddedValueDto>>> GetStatesForDDL();
        Task<ApiResult<List<EmbeddedValueDto>>> GetBundlingLogicsForDDL();
    }
}
