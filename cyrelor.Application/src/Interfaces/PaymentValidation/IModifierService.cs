/*
 * Defines the modifier contract. Create returns the saved ModifierAggregate, update, delete and
 * status toggle report a bool, and reads cover lookup by id, a module-scoped paged search and a
 * dropdown list.
 */
using cyrelor.Application.Requests.PaymentValidation.Modifier;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.PaymentValidation;
using cyrelor.Shared.Abstractions;
using cyrelor.Shared.Enums;
using cyrelor.Shared.Extensions;
using cyrelor.Shared.Result;

namespace cyrelor.Application.Interfaces.PaymentValidation
{
    public interface IModifierService : IAppService
    {
        Task<ApiResult<ModifierAggregate>> AddModifier(CreateModifierRequest request);
        Task<ApiResult<bool>> UpdateModifier(UpdateModifierRequest request);
        Task<ApiResult<ModifierAggregate>> GetModifierById(Guid id);
        Task<ApiResult<bool>> DeleteModifier(Guid id);
        /// <summary>
        /// Filtered within appModuleId and sorted by orderBy, descending unless orderByDesc is
        /// passed as false.
        /// </summary>
        Task<ApiResult<SearchPageResponse<ModifierSearchOptions>>> GetModifiersByFilter(SearchPageRequest<ModifierSearchOptions> request, Guid appModuleId, OrderByEnums.GetModifiersOrderBy orderBy, bool orderByDesc = true);
        Task<ApiResult<bool>> UpdateModifierStatus(Guid id, bool status);
        Task<ApiResult<List<EmbeddedValueDto>>> GetModifiersForDDL();
    }
}
